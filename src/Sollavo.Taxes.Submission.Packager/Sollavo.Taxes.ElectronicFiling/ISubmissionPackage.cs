/*
 * Defines the folders a package can hold, the manifest's file name, and the contract a
 * submission-package plug-in implements. A caller adds efiles and a manifest to chosen folders,
 * then attachments, and then builds the zip to a file or takes it as bytes; the overloads differ
 * in where the XML comes from and whether a style sheet URI or a compiled transform is applied to
 * it.
 */
using System.Xml;
using System.Xml.Xsl;
using Sollavo.Taxes.ElectronicFiling.Proxy;

namespace Sollavo.Taxes.ElectronicFiling.SubmissionPackager
{
    // the folders of a submission package, named by string concatenation
    public enum SubmissionPackagePaths
    {
        SubmissionRoot,
        Forms,
        IRSRoot,
        Attachments
    }

    public static class PackagerConstants
    {
        /// <summary>
        /// The leading slash lets the name follow a folder name directly: SubmissionRoot plus this
        /// gives SubmissionRoot/manifest.xml.
        /// </summary>
        public const string ManifestFileName = "/manifest.xml";
    }

    // what the packager host uses of a submission-package plug-in
    public interface ISubmissionPackage
    {
        string SubmissionPackageTypeKey { get; }
        string SubmissionID { get; }
        XmlDocument SubmissionManifest { get; }
        XslCompiledTransform SubmissionManifestTransform { get; }
        IEfile Efile { get; }
        ITwEfile TwEfile { get; }
        IEfile IrsEfile { get; }
        IBinaryAttachmentCollection Attachments { get; }
        IBinaryAttachmentCollection IrsAttachments { get; }

        void AddEfile(SubmissionPackagePaths path, string efileFileNamePath, string submissionId);
        void AddEfile(SubmissionPackagePaths path, IEfile efile);
        void AddEfile(SubmissionPackagePaths path, IEfile efile, string styleSheetUri);
        void AddEfile(SubmissionPackagePaths path, string submissionId, byte[] efile);
        void AddEfile(SubmissionPackagePaths path, string submissionId, byte[] efile, string styleSheetUri);
        void AddEfile(SubmissionPackagePaths path, string submissionId, byte[] efile, XslCompiledTransform transform);
        /// <summary>
        /// An argument whose type implements ITwEfile binds to these overloads rather than the
        /// IEfile ones, because ITwEfile derives from IEfile.
        /// </summary>
        void AddEfile(SubmissionPackagePaths path, ITwEfile efile);
        void AddEfile(SubmissionPackagePaths path, ITwEfile efile, string styleSheetUri);
        void AddEfile(SubmissionPackagePaths path, ITwEfile efile, XslCompiledTransform transform);

        void AddManifest(SubmissionPackagePaths path, byte[] manifest);
        void AddManifest(SubmissionPackagePaths path, byte[] manifest, string styleSheetUri);
        void AddManifest(SubmissionPackagePaths path, byte[] manifest, XslCompiledTransform transform);
        void AddManifest(SubmissionPackagePaths path, IEfile efile);
        void AddManifest(SubmissionPackagePaths path, IEfile efile, string styleSheetUri);
        /// <summary>
        /// A three-argument call binds to the overload above, since C# prefers the candidate that
        /// needs no default value; this one is reached only when the bool is passed explicitly.
        /// </summary>
        void AddManifest(SubmissionPackagePaths path, IEfile efile, string styleSheetUri, bool applyTWOCANonResHack = false);
        void AddManifest(SubmissionPackagePaths path, ITwEfile efile);
        void AddManifest(SubmissionPackagePaths path, ITwEfile efile, string styleSheetUri);
        void AddManifest(SubmissionPackagePaths path, ITwEfile efile, XslCompiledTransform transform);

        void AddAttachment(string attachmentFileName);
        void AddAttachment(string attachmentFileName, byte[] attachmentZip);
        void AddAttachment(IBinaryAttachment attachment);
        void AddFederalAttachment(string attachmentFileName);
        void AddFederalAttachment(string attachmentFileName, byte[] attachmentZip);
        void AddFederalAttachment(IBinaryAttachment attachment);

        void Build();
        void Build(string submissionPackageFileName);
        byte[] ToByteArray();
    }
}
