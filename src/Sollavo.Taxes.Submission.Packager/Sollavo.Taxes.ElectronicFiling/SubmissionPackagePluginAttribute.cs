using System;

namespace Sollavo.Taxes.ElectronicFiling.SubmissionPackager.Attributes
{
    // the key the packager host loads a submission-package plug-in by
    [AttributeUsage(AttributeTargets.Class)]
    public class SubmissionPackagePluginAttribute : Attribute
    {
        public SubmissionPackagePluginAttribute(string key)
        {
            Key = key;
        }

        /// <summary>
        /// The host compares this with == against the assembly file name, e.g.
        /// CO.Business.Default.Submission.dll.
        /// </summary>
        public string Key { get; private set; }
    }
}
