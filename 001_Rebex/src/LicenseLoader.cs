/*
 * Keeps the license state in memory, replaces it whenever the license file changes, and writes new
 * license content. The constructor loads from ConfigPaths.LicenseKeyPaths, then the watcher
 * callbacks swap in a complete new LicenseState on change or deletion. SaveLicenseAsync validates
 * the content before writing and waits up to five seconds for the watcher to pick the write up.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Rebex.SftpServer.Licensing;

public class LicenseLoader : IDisposable
{
    /// <summary>
    /// Holds one load attempt. License is the parsed data, Validated is the same data only when
    /// Check passed, and at most one of CheckException and LoadException is set.
    /// </summary>
    private struct LicenseState
    {
        public LicenseState(Rebex.SftpServer.Licensing.LicenseData licenseData)
        {
            License = licenseData;
            LoadException = null;
            // A failed check keeps License set but leaves Validated null, so LoadedLicense and
            // ValidatedLicense differ for a license that parses but does not match this build.
            try
            {
                licenseData.Check(ProductConstants.BuildInfo);
                Validated = licenseData;
                CheckException = null;
            }
            catch (Exception e)
            {
                Validated = null;
                CheckException = e;
            }
        }

        public LicenseState(Exception exception)
        {
            License = null;
            Validated = null;
            CheckException = null;
            LoadException = exception;
        }

        public static LicenseState FromBytes(byte[] content)
        {
            try
            {
                // parse license file
                var licenseData = Rebex.SftpServer.Licensing.LicenseData.Parse(Encoding.UTF8.GetString(content));

                return new LicenseState(licenseData);
            }
            catch (Exception e)
            {
                return new LicenseState(e);
            }
        }

        public Rebex.SftpServer.Licensing.LicenseData License;
        public Rebex.SftpServer.Licensing.LicenseData Validated;
        public Exception CheckException;
        public Exception LoadException;
    }

    private LicenseState _licenseData;
    private FileSnapshotWatcher _licenseWatchdog;

    public LicenseLoader()
    {
        try
        {
            _licenseData = new LicenseState(Rebex.SftpServer.Licensing.LicenseData.Load(ConfigPaths.LicenseKeyPaths));
        }
        catch (Exception e)
        {
            _licenseData = new LicenseState(e);
        }

        _licenseWatchdog = new FileSnapshotWatcher(ConfigPaths.LicenseKeyPath, true, false, OnLicenseModifiedOrCreated, OnLicenseDeleted);
    }

    private void OnLicenseModifiedOrCreated(BytePair item)
    {
        try
        {
            // Only the first byte array of the pair is parsed, as UTF-8 license text.
            _licenseData = new LicenseState(Rebex.SftpServer.Licensing.LicenseData.Parse(Encoding.UTF8.GetString(item.First)));
        }
        catch (Exception e)
        {
            _licenseData = new LicenseState(e);
        }
    }

    private void OnLicenseDeleted()
    {
        // After deletion both LoadedLicense and ValidatedLicense are null, and ValidateLicense
        // reports that the file was not found.
        _licenseData = new LicenseState(new FileNotFoundException());
    }


    public Rebex.SftpServer.Licensing.LicenseData LoadedLicense => _licenseData.License;

    /// <summary>
    /// License that passed the check against the current product build.
    /// </summary>
    public Rebex.SftpServer.Licensing.LicenseData ValidatedLicense => _licenseData.Validated;

    public async Task SaveLicenseAsync(string licenseContent)
    {
        // Parsing and checking come before any write, so invalid content throws and leaves the
        // file on disk unchanged.
        if (licenseContent==null) throw new ArgumentNullException("license");
        var license = Rebex.SftpServer.Licensing.LicenseData.Parse(licenseContent);    // intentionally in front of errors
        license.Check(ProductConstants.BuildInfo);

        // Update license cache the sooner the better.
        var changeTask = _licenseWatchdog.WaitForChangeAsync(TimeSpan.FromSeconds(5));

        await File.WriteAllTextAsync(ConfigPaths.LicenseKeyPath, licenseContent).ConfigureAwait(false);

        // A timeout is swallowed, so the method still succeeds after the write even if the cached
        // state has not been refreshed yet.
        try
        {
            await changeTask.ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
        }
    }


    public void Dispose()
    {
        _licenseWatchdog?.Dispose();
        _licenseWatchdog = null;
    }


    /// <summary>
    /// Check whether the loaded license is valid for this product build.
    /// Throws exceptions if check fails.
    /// </summary>
    public void ValidateLicense()
    {
        var license = this.LoadedLicense;
        if (license == null) throw ExceptionTracker.LogErrorMessage(new ValidationException("License file was not found"));

        try
        {
            license.Check(ProductConstants.BuildInfo);
        }
        catch (Exception e)
        {
            ExceptionTracker.LogErrorMessage(e);
            throw;
        }
    }
}
