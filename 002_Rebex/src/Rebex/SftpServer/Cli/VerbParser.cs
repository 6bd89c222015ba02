/*
 * Turns command-line arguments into a parsed verb options object, or prints help or errors and
 * returns null. IsVerbose and RunsAsService only scan the raw arguments, so they can be used
 * before or without a full parse. Parse first checks whether any verb matched, then the verb's
 * help flag, and only then the parse outcome. Help pages are Markdown files under a docs folder in
 * the application directory, rendered to the console.
 */
using System;
using System.Linq;
using Rebex.CmdParse.Errors;
using System.IO;
using Rebex.MarkMan;
using Rebex.MarkMan.Renderers;

namespace Rebex.SftpServer.Cli
{
    internal static class VerbParser
    {
        /// <summary>
        /// Contains matches whole array elements exactly, so only the bare "--verbose" or
        /// "--run-as-service" token counts.
        /// </summary>
        public static bool IsVerbose(string[] args) => args.Contains("--" + VerbOptionsBase.VerboseOptionLong);
        public static bool RunsAsService(string[] args) => args.Contains("--" + VerbOptionsBase.RunAsServiceLong);

        /// <summary>
        /// Returns null whenever help or errors were printed, so callers must treat null as "stop".
        /// TVerb must fit the parsed instance, or the cast on success throws InvalidCastException.
        /// </summary>
        public static TVerb Parse<TVerb>(Type[] verbTypes, string[] options, string defaultPage) where TVerb : class
        {
            var result = Rebex.CmdParse.Parser.Parse(verbTypes, options);

            TVerb verb = null, parsed;

            var verbOptions = (VerbOptionsBase)result.Instance;

            switch (verbOptions == null)
            {
                case true:
                    // No verb, display main help.
                    DisplayHelp(defaultPage);

                    verb = null;
                    parsed = verb;
                    break;
                default:
                    // Help is tested before the parse outcome, so when the instance has Help set,
                    // its page is shown and no binding errors are printed.
                    switch (verbOptions.Help)
                    {
                        case true:
                            DisplayHelp(verbOptions);

                            verb = null;
                            parsed = verb;
                            break;
                        default:
                            switch (result)
                            {
                                case Rebex.CmdParse.Parsed verbOptionsC:
                                    parsed = (TVerb)verbOptionsC.Instance;
                                    break;
                                case Rebex.CmdParse.NotParsed notParsed:
                                    foreach (var error in notParsed.BindingResult.Errors)
                                    {
                                        Console.WriteLine(error);
                                    }

                                    // Errors are written to stdout, followed by usage and a help
                                    // hint that both use the "pritemex" command name.
                                    Console.WriteLine($"Usage: {Rebex.CmdParse.HelpText.Usage(notParsed.BindingResult.Type, "pritemex")}");

                                    Console.WriteLine($"Type '{Rebex.CmdParse.HelpText.VerbCommand(notParsed.BindingResult.Type, "pritemex")} --help' for help");

                                    verb = null;
                                    parsed = verb;
                                    break;
                                default:
                                    // Any result that is neither Parsed nor NotParsed is rejected
                                    // with NotSupportedException.
                                    throw new NotSupportedException();
                            }

                            break;
                    }

                    break;
            }

            return parsed;
        }

        private static void DisplayHelp(VerbOptionsBase options)
        {
            string pageName = null;
            // "buruwa" is tried before "pritemex"; the longer prefix has to go first, because
            // "buruwa-x" does not start with "pritemex-" and would otherwise miss its folder.
            foreach (var item in new[] { "buruwa", "pritemex" })
            {
                var prefix = item;
                if (!options.ManPageFileName.StartsWith(prefix + "-"))
                    continue;
                // For example "pritemex-svc-install" becomes "pritemex/svc-install".
                pageName = Path.Combine(item, options.ManPageFileName.Substring(prefix.Length + 1));
                break;
            }

            // With no matching prefix the name is used unchanged, so "foo" resolves to
            // docs/foo.md.
            pageName = pageName ?? options.ManPageFileName;

            DisplayHelp(pageName);
        }

        private static void DisplayHelp(string pageName)
        {
            // File.ReadAllText throws if the page file does not exist, so a verb whose
            // ManPageFileName has no file fails here.
            var pagePath = ConfigPaths.ResolveInAppDirectory(Path.Combine("docs", pageName + ".md"));
            CharBuffer buffer = BufferRenderer.RenderDocument(File.ReadAllText(pagePath));
            Rebex.MarkMan.ConsoleWriter.Write(buffer);
        }
    }
}
