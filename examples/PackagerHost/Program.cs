/*
 * Runs the packaging from the command line: it reads the return, loads the plug-in assembly beside
 * the program and creates the type tagged with the matching key, then adds the state return, its
 * manifest and the optional attachments and federal return before building the zip. Any exception
 * ends as its type name and message on standard error with exit code 1, and success returns 0.
 */
using System;
using System.IO;
using System.Reflection;
using Sollavo.Taxes.ElectronicFiling;
using Sollavo.Taxes.ElectronicFiling.SubmissionPackager;
using Sollavo.Taxes.ElectronicFiling.SubmissionPackager.Attributes;

namespace PackagerHost
{
    // does the packager host's part: loads the plug-in by its key and packs one state return
    public static class Program
    {
        private const string PluginKey = "CO.Business.Default.Submission.dll";

        public static int Main(string[] args)
        {
            // Five arguments are required, and the optional two are positional, so a federal
            // return can only be given after an attachments path.
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: PackagerHost <return.xml> <submissionId> <agencyId> <category> <package.zip> [attachments.zip] [federal-return.xml]");
                return 1;
            }

            try
            {
                ISubmissionPackage package = LoadPlugin(PluginKey);
                // TwEfile implements ITwEfile, so the calls below bind to the ITwEfile overloads
                // of AddEfile and AddManifest rather than the IEfile ones; Enum.Parse throws on a
                // name outside SubmissionCategoryType, and the catch turns that into exit code 1.
                TwEfile efile = new TwEfile
                {
                    Data = File.ReadAllBytes(args[0]),
                    SubmissionId = args[1],
                    AgencyId = args[2],
                    SubmissionCategoryCd = Enum.Parse<SubmissionCategoryType>(args[3])
                };

                package.AddEfile(SubmissionPackagePaths.Forms, efile);
                package.AddManifest(SubmissionPackagePaths.SubmissionRoot, efile);
                if (args.Length > 5) package.AddAttachment(args[5]);
                // The federal return is read from the path in args[6] and filed under the state
                // return's submission id.
                if (args.Length > 6) package.AddEfile(SubmissionPackagePaths.IRSRoot, args[6], args[1]);
                package.Build(args[4]);
                return 0;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error.GetType().Name + ": " + error.Message);
                return 1;
            }
        }

        // the plug-in is the class whose SubmissionPackagePlugin attribute carries the key, in the assembly of that name
        private static ISubmissionPackage LoadPlugin(string key)
        {
            // The key is also the assembly's file name in the base folder, so the attribute's key
            // must include the .dll name for the match below to succeed.
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, key));
            foreach (Type type in assembly.GetTypes())
            {
                SubmissionPackagePluginAttribute plugin = type.GetCustomAttribute<SubmissionPackagePluginAttribute>();
                if (plugin != null && plugin.Key == key) return (ISubmissionPackage)Activator.CreateInstance(type);
            }
            throw new InvalidOperationException("no submission package plug-in has the key " + key);
        }

        private class TwEfile : ITwEfile
        {
            public byte[] Data { get; set; }
            public string SubmissionId { get; set; }
            public string AgencyId { get; set; }
            public SubmissionCategoryType SubmissionCategoryCd { get; set; }
            public string StateSubmissionTyp { get; set; }
        }
    }
}
