/*
 * Keeps the current license state and exposes the license as loaded and as verified against the
 * current release. The state is loaded at construction and replaced when a file watcher on the
 * license key file reports new contents or loss of the file. SaveLicenseAsync validates, writes
 * the file and waits briefly for the watcher to pick it up. EnsureLicenseValid turns a missing or
 * failing license into a fatal exception.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Rebex.SftpServer.Licensing;

public class LicenseManager : IDisposable
{
    /// <summary>
    /// Each assignment replaces the license, verified license and both errors together.
    /// </summary>
    private LicenseResult licenseState {get;set;}

    private FileWatcher _backgroundLicenseWatcher;

    public LicenseData LoadedLicense => licenseState.License;
    public LicenseData VerifiedLicense => licenseState.VerifiedLicense;

    public LicenseManager()
    {
        try
        {
            // A load failure is stored as LoadError instead of failing construction.
            var data = LicenseData.Load(AppPaths.LicensePaths);
            licenseState = new LicenseResult(data);
        }
        catch(Exception ex)
        {
            licenseState = new LicenseResult(ex);
        }
        // The first callback receives the file contents. The second callback records a
        // FileNotFoundException load error.
        _backgroundLicenseWatcher = new FileWatcher(AppPaths.LicenseKeyPath, true, false, ReadBackgroundLicense, CheckBackgroundLicense);
    }
   
    private void ReadBackgroundLicense(ByteBlocks fc)
    {
        try
        {
            // Only the first block is decoded as UTF-8.
            licenseState = new LicenseResult(LicenseData.Parse(Encoding.UTF8.GetString(fc.First)));
        }
        catch (Exception ex)
        {
            licenseState = new LicenseResult(ex);
        }
    }

    private void CheckBackgroundLicense()
    {
        licenseState = new LicenseResult(new FileNotFoundException());
    }

    public async Task SaveLicenseAsync(string license)
    {
        if (license is null) throw new ArgumentNullException(nameof(license));

        // Parse and Check throw before anything is written, so an invalid license never reaches
        // the file.
        var licenseData = LicenseData.Parse(license);
        licenseData.Check(AppConstants.CurrentRelease);

        // The wait starts before the write so the change it causes cannot be missed.
        var changeTask = _backgroundLicenseWatcher.WaitForChangeAsync(TimeSpan.FromSeconds(5));

        await File.WriteAllTextAsync(AppPaths.LicenseKeyPath, license).ConfigureAwait(false);


        try
        {
            // A 5-second timeout is ignored, so the method may return before the state is updated.
            await changeTask.ConfigureAwait(false);
        }
        catch (TimeoutException)
        { }
    }

    public void Dispose()
    {
        _backgroundLicenseWatcher?.Dispose();
        _backgroundLicenseWatcher = null;
    }

    public void EnsureLicenseValid()
    {
        if(LoadedLicense is null) throw ExceptionFactory.EventFatalException(new ValidationException("License file was not found"));

        try
        {
            LoadedLicense.Check(AppConstants.CurrentRelease);
        }
        catch (Exception ex)
        {
            ExceptionFactory.EventFatalException(ex);

            // Rethrows the original exception with its stack trace.
            throw;
        }
    }

    /// <summary>
    /// License holds parsed data even when validation failed. VerifiedLicense is set only when
    /// Check passes. LoadError and ValidationError tell a failed parse apart from a rejected
    /// license.
    /// </summary>
    private struct LicenseResult
    {
        public LicenseData License { get; }

        public LicenseData VerifiedLicense { get; }

        public Exception ValidationError { get; }

        public Exception LoadError { get; }

        public LicenseResult(LicenseData data)
        {
            License = data;
            LoadError = null;
            try
            {
                data.Check(AppConstants.CurrentRelease);
                VerifiedLicense = data;


                ValidationError = null;
            }
            catch (Exception ex)
            {
                VerifiedLicense = null;

                ValidationError = ex;
            }
        }
        public LicenseResult(Exception ex)
        {
            License = null;
            VerifiedLicense = null;

            LoadError = ex;

            ValidationError = null;
        }
   

            
        /// <summary>
        /// Decodes the bytes as UTF-8 and parses them, turning a parse failure into a load-error
        /// result.
        /// </summary>
        public static LicenseResult FromBytes(byte[] Data)
        {
            try
            {
                var data = LicenseData.Parse(Encoding.UTF8.GetString(Data));

                return new LicenseResult(data);
            }
            catch (Exception ex)
            {
                return new LicenseResult(ex);
            }
        }
    }
}
