/*
 * Builds an electronic-filing submission package as a zip archive held by an IZipArchiveBuilder.
 * Efile XML and submission manifests are loaded into XmlDocuments, optionally run through a style
 * sheet or XslCompiledTransform, re-saved as UTF-8 without a byte order mark, and added under
 * paths derived from SubmissionPackagePaths. Content added with the IRSRoot path is kept apart
 * from state content, both in the archive paths and in the irsEfile and irsAttachments fields. The
 * submissionManifest field is reloaded by every AddManifest call, so SubmissionManifest reflects
 * the last manifest added. Build() without arguments needs the submission id, which only the
 * AddEfile overloads set, so an efile must be added first.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;

using Sollavo.Taxes;
using Sollavo.Taxes.ElectronicFiling;
using Sollavo.Taxes.ElectronicFiling.ZipArchiver;
using Sollavo.Taxes.ElectronicFiling.SubmissionPackager;
using Sollavo.Taxes.ElectronicFiling.SubmissionPackager.Attributes;
using Sollavo.Taxes.ElectronicFiling.Proxy;

namespace CO.Partnership.Default
{
    [ComVisible (true), ClassInterface (ClassInterfaceType.AutoDual)]
    [SubmissionPackagePlugin ("CO.Business.Default.Submission.dll")]
	public class CoBusinessDefaultEfile : ISubmissionPackage
	{
        /// <summary>
        /// ToByteArray refuses packages whose byte count exceeds this value, int.MaxValue held as a
        /// long.
        /// </summary>
        private const long maxSubmissionPackageSizeByteCount = int.MaxValue;
        /// <summary>
        /// Written into an ITwEfile's StateSubmissionTyp when its category is OtherStateForm537,
        /// before the manifest is built from it.
        /// </summary>
        private const string StateSubmissionType1065 = "1065";
        protected BinaryAttachment binaryAttachment;
        protected string submissionId;
        /// <summary>
        /// Shared by all AddManifest overloads, each of which loads into it, adds the efile
        /// namespace attribute and may replace it with transformed output.
        /// </summary>
        protected XmlDocument submissionManifest;
        protected XslCompiledTransform submissionManifestTransform;
        /// <summary>
        /// Set by SetEfile when an efile is added with the Forms path; irsEfile is its counterpart
        /// for the IRSRoot path.
        /// </summary>
        protected IEfile efile;
        protected Sollavo.Taxes.ElectronicFiling.ITwEfile twEfile;
        protected IEfile irsEfile;
        /// <summary>
        /// Records every IBinaryAttachment passed to AddAttachment, including those whose data is
        /// too large to be written to the archive; irsAttachments does the same for
        /// AddFederalAttachment.
        /// </summary>
        protected IBinaryAttachmentCollection attachments;
        protected IBinaryAttachmentCollection irsAttachments;
        /// <summary>
        /// Receives every package entry; supplied through the constructor so another builder can be
        /// used.
        /// </summary>
        protected IZipArchiveBuilder zipArchiveBuilder;

        // constructors
        public CoBusinessDefaultEfile() : this(new ZipArchiveBuilder()) {}
        /// <summary>
        /// Creates the manifest document, transform and both attachment collections up front; the
        /// efile fields and submission id stay null until an efile is added.
        /// </summary>
        public CoBusinessDefaultEfile(IZipArchiveBuilder zipArchiveBuilder)
        {
            this.zipArchiveBuilder = zipArchiveBuilder;
            this.submissionManifest = new XmlDocument();
            this.submissionManifestTransform = new XslCompiledTransform();
            this.attachments = new BinaryAttachmentCollection();
            this.irsAttachments = new BinaryAttachmentCollection();
        }

        // public properties
        public string SubmissionPackageTypeKey
        {
            get { return "CO.Business.Default.Submission.dll"; }
        }
        public string SubmissionID
        {
            get { return submissionId; }
        }
        public XmlDocument SubmissionManifest
        {
            get { return submissionManifest; }
        }
        public XslCompiledTransform SubmissionManifestTransform
        {
            get { return submissionManifestTransform; }
        }
        public IEfile Efile 
        {
            get {return efile;}
        }
        public ITwEfile TwEfile 
        {
            get { return twEfile; }
        }
        public IEfile IrsEfile 
        {
            get {return irsEfile;}
        }
        public IBinaryAttachmentCollection Attachments 
        {
            get {return attachments;}
        }
        public IBinaryAttachmentCollection IrsAttachments 
        {
            get {return irsAttachments;}
        }

        /// <summary>
        /// Reads the whole file and hands the bytes to the byte-array overload, which records the
        /// submission id and applies no style sheet.
        /// </summary>
        public void AddEfile(SubmissionPackagePaths path, string efileFileNamePath, string submissionId)
        {
            if (string.IsNullOrEmpty(efileFileNamePath)) throw new ArgumentNullException(efileFileNamePath);
            if (!(File.Exists(efileFileNamePath))) throw new FileNotFoundException(efileFileNamePath);
            byte[] efileBytes = File.ReadAllBytes(efileFileNamePath);
            AddEfile(path, submissionId, efileBytes);
        }

        public void AddEfile(SubmissionPackagePaths path, IEfile efile)
        {
            // An empty style sheet URI makes the private AddEfile skip transformation.
            this.AddEfile(path, efile, "");
        }

        /// <summary>
        /// SetEfile runs before the data is loaded, so the efile and its submission id are recorded
        /// even if the XML then fails to load.
        /// </summary>
        public void AddEfile(SubmissionPackagePaths path, IEfile efile, string styleSheetUri)
        {
            if (efile == null) throw new ArgumentNullException("efile");

            SetEfile(path, efile);

            using (MemoryStream ms = new MemoryStream(efile.Data))
            {
                AddEfile(path, efile.SubmissionId, styleSheetUri, ms);
            }
        }
        public void AddEfile(SubmissionPackagePaths path, string submissionId, byte[] efile)
        {
            AddEfile(path, submissionId, efile, "");
        }
        /// <summary>
        /// Rejects a missing submission id and an empty byte array, then records the id so the
        /// parameterless Build can name the package.
        /// </summary>
        public void AddEfile(SubmissionPackagePaths path, string submissionId, byte[] efile, string styleSheetUri)
        {
            if (string.IsNullOrEmpty(submissionId)) throw new ArgumentNullException(submissionId);
            if (efile.Length == 0) throw new Exception("efile byte length range check error.");

            this.submissionId = submissionId;
            
            using (MemoryStream efileStream = new MemoryStream(efile))
            {
                AddEfile(path, submissionId, styleSheetUri, efileStream);
            }
        }
        /// <summary>
        /// The submission id is not checked here; GetEfileSubmissionPackagePath falls back to the
        /// name "submission", so a null id with the Forms path yields the entry
        /// Forms/submission.xml.
        /// </summary>
        public void AddEfile(SubmissionPackagePaths path, string submissionId, byte[] efile, XslCompiledTransform transform)
        {
            if (efile == null) throw new ArgumentNullException("efile");
            if (transform == null) throw new ArgumentNullException("transform");

            this.submissionId = submissionId;
            XmlDocument xml = new XmlDocument();

            using (MemoryStream efileStream = new MemoryStream(efile))
            {
                efileStream.Position = 0;
                xml.Load(efileStream);
                
                try
                {
                    using (MemoryStream transformStream = new MemoryStream())
                    {
                        // The transform reads the loaded document, and the document is then
                        // reloaded from the transform output so the saved entry holds the
                        // transformed XML; XSLT errors propagate to the caller.
                        transform.Transform(new XmlNodeReader(xml), new XsltArgumentList(), transformStream);

                        transformStream.Position = 0;
                        xml.Load(transformStream);
                    }
                }
                catch (XsltException)
                {
                    throw;
                }
                
                // always save as UTF-8
                MemoryStream xmlStream = new MemoryStream();
                // UTF8Encoding(false) writes no byte order mark. The entry is added inside the
                // using block because disposing the StreamWriter also closes xmlStream.
                using (StreamWriter xmlWriter = new StreamWriter(xmlStream, new UTF8Encoding(false)))
                {
                    xml.Save(xmlWriter);
                    zipArchiveBuilder.Add(GetEfileSubmissionPackagePath(path, submissionId), xmlStream);
                }
            }
        }

        public void AddEfile(SubmissionPackagePaths path, Sollavo.Taxes.ElectronicFiling.ITwEfile efile)
        {
            AddEfile(path, efile, "");
        }
        public void AddEfile(SubmissionPackagePaths path, Sollavo.Taxes.ElectronicFiling.ITwEfile efile, string styleSheetUri)
        {
            if (efile == null) throw new ArgumentNullException("efile");

            SetEfile(path, efile);

            using (MemoryStream ms = new MemoryStream(efile.Data))
            {
                AddEfile(path, efile.SubmissionId, styleSheetUri, ms);
            }
        }
        /// <summary>
        /// The entry written here is the raw transform output, so its encoding follows the style
        /// sheet's output settings rather than the UTF-8 writer.
        /// </summary>
        public void AddEfile(SubmissionPackagePaths path, Sollavo.Taxes.ElectronicFiling.ITwEfile efile, XslCompiledTransform transform)
        {
            if (efile == null) throw new ArgumentNullException("efile");
            if (transform == null) throw new ArgumentNullException("transform");

            SetEfile(path, efile);
            XmlDocument xml = new XmlDocument();

            using (MemoryStream efileStream = new MemoryStream(efile.Data))
            {
                efileStream.Position = 0;
                xml.Load(efileStream);

                // always save as UTF-8
                MemoryStream xmlStream = new MemoryStream();
                using (StreamWriter xmlWriter = new StreamWriter(xmlStream, new UTF8Encoding(false)))
                {
                    xml.Save(xmlWriter);

                    using (MemoryStream transformStream = new MemoryStream())
                    {
                        try 
                        {
                            // Transforms the document as loaded from the efile data; errors from
                            // the XSLT propagate.
                            transform.Transform(new XmlNodeReader(xml), new XsltArgumentList(), transformStream);
                        }
                        catch (XsltException)
                        {
                            throw;
                        }

                        zipArchiveBuilder.Add(GetEfileSubmissionPackagePath(path, efile.SubmissionId), transformStream);
                    }
                }
            }
        }

        public void AddManifest(SubmissionPackagePaths path, byte[] manifest)
        {
            AddManifest(path, manifest, "");
        }

        /// <summary>
        /// An empty manifest array is rejected before loading; the style sheet is applied only if
        /// the URI names an existing file.
        /// </summary>
        public void AddManifest(SubmissionPackagePaths path, byte[] manifest, string styleSheetUri)
        {
            if (manifest.Length == 0) throw new Exception("manifest byte length range check error.");

            using (MemoryStream manifestStream = new MemoryStream(manifest))
            {
                AddManifest(path, manifestStream, styleSheetUri);
            }
        }

        /// <summary>
        /// The efile namespace attribute is added before transforming so the style sheet sees it on
        /// the root element; the transform output goes into the archive as is, without being
        /// reloaded into submissionManifest.
        /// </summary>
        public void AddManifest(SubmissionPackagePaths path, byte[] manifest, XslCompiledTransform transform)
        {
            if (transform == null) throw new ArgumentNullException("transform");

            using (MemoryStream manifestStream = new MemoryStream(manifest))
            {
                manifestStream.Position = 0;
                submissionManifest.Load(manifestStream);

                AddEfileNamespacePrefixToManifest(ref submissionManifest);

                using (MemoryStream transformStream = new MemoryStream())
                {
                    // The manifest is read through an XmlNodeReader into an XPathDocument, a
                    // read-only copy that the transform takes as input.
                    XPathDocument xpathDoc = new XPathDocument(new XmlNodeReader(submissionManifest));
                    XsltArgumentList arguments = new XsltArgumentList();

                    try 
                    {
                        transform.Transform(xpathDoc, arguments, transformStream);
                    }
                    catch (XsltException)
                    {
                        throw;
                    }
                    zipArchiveBuilder.Add(GetManifestPath(path), transformStream);
                }
            }
        }

        public void AddManifest(SubmissionPackagePaths path, IEfile efile)
        {
            AddManifest(path, efile, "");
        }
        public void AddManifest(SubmissionPackagePaths path, IEfile efile, string styleSheetUri)
        {
            AddManifest(path, efile, styleSheetUri, false);
        }

        /// <summary>
        /// Builds the manifest from the efile and its agency id with SubmissionManifestBuilder,
        /// then passes the flag on to the private AddManifest, which acts on it after any style
        /// sheet is applied.
        /// </summary>
        public void AddManifest(SubmissionPackagePaths path, IEfile efile, string styleSheetUri, bool applyTWOCANonResHack = false)
        {
            if (efile == null) throw new ArgumentNullException("efile");

            string agencyId = efile.AgencyId;

            using (Stream manifestStream = new SubmissionManifestBuilder().BuildSubmissionManifest(agencyId, efile))
            {
                AddManifest(path, manifestStream, styleSheetUri, applyTWOCANonResHack);
            }
        }

        public void AddManifest(SubmissionPackagePaths path, Sollavo.Taxes.ElectronicFiling.ITwEfile efile)
        {
            AddManifest(path, efile, "");
        }
        /// <summary>
        /// The three-argument IEfile and ITwEfile overloads differ: only this one applies the
        /// OtherStateForm537 rule before building the manifest.
        /// </summary>
        public void AddManifest(SubmissionPackagePaths path, Sollavo.Taxes.ElectronicFiling.ITwEfile efile, string styleSheetUri)
        {
            if (efile == null) throw new ArgumentNullException("efile");

            string agencyId = efile.AgencyId;


            // This changes the caller's efile object, not a copy, so the "1065" value stays on it
            // after the call.
            if (efile.SubmissionCategoryCd == SubmissionCategoryType.OtherStateForm537)
            {
                efile.StateSubmissionTyp = CoBusinessDefaultEfile.StateSubmissionType1065;
            }
            
            using (Stream manifestStream = new SubmissionManifestBuilder().BuildSubmissionManifest(agencyId, efile))
            {
                AddManifest(path, manifestStream, styleSheetUri);
            }
        }

        /// <summary>
        /// Neither the OtherStateForm537 rule nor a style sheet URI applies here; the manifest is
        /// reloaded from the transform output and then saved as UTF-8, so SubmissionManifest holds
        /// the transformed result.
        /// </summary>
        public void AddManifest(SubmissionPackagePaths path, Sollavo.Taxes.ElectronicFiling.ITwEfile efile, XslCompiledTransform transform)
        {
            if (efile == null) throw new ArgumentNullException("efile");
            if (transform == null) throw new ArgumentNullException("transform");

            string agencyId = efile.AgencyId;

            using (Stream manifestStream = new SubmissionManifestBuilder().BuildSubmissionManifest(agencyId, efile))
            {
                manifestStream.Position = 0;
                submissionManifest.Load(manifestStream);

                AddEfileNamespacePrefixToManifest(ref submissionManifest);

                using (MemoryStream transformStream = new MemoryStream())
                {
                    transform.Transform(new XmlNodeReader(submissionManifest), new XsltArgumentList(), transformStream);

                    transformStream.Position = 0;
                    submissionManifest.Load(transformStream);

                    // always save as UTF-8
                    MemoryStream xmlStream = new MemoryStream();
                    using (StreamWriter xmlWriter = new StreamWriter(xmlStream, new UTF8Encoding(false)))
                    {
                        submissionManifest.Save(xmlWriter);

                        zipArchiveBuilder.Add(GetManifestPath(path), xmlStream);
                    }
                }
            }
        }

        /// <summary>
        /// The file must contain a zip archive; after its bytes are added the source file is
        /// deleted, which happens only if no exception was thrown before that point.
        /// </summary>
        public void AddAttachment(string attachmentFileName)
        {
            if (string.IsNullOrEmpty(attachmentFileName)) throw new ArgumentNullException("attachmentFileName");
            if (!(File.Exists(attachmentFileName))) throw new FileNotFoundException(attachmentFileName+"not found!");

            using (FileStream fs = new FileStream(attachmentFileName, FileMode.Open))
            {
                byte[] bytes = new byte[fs.Length];
                fs.Position = 0;
                fs.Read(bytes, 0, bytes.Length);
                AddAttachment(attachmentFileName, bytes);
            }
            File.Delete(attachmentFileName);
        }

        /// <summary>
        /// The bytes must form a zip archive, whose entries are copied one by one;
        /// attachmentFileName is only validated, never used in an entry path. An archive with no
        /// entries adds nothing.
        /// </summary>
        public void AddAttachment(string attachmentFileName, byte[] attachmentZip)
        {
            if (string.IsNullOrEmpty(attachmentFileName)) throw new ArgumentNullException("attachmentFileName");
            if (attachmentZip.Length == 0) throw new ArgumentOutOfRangeException("attachmentZip");

            using (MemoryStream zipStream = new MemoryStream(attachmentZip))
            {
                ZipArchiveExtractor extractor = new ZipArchiveExtractor(zipStream);
                List<string> entries = extractor.ArchiveEntryFileNames;

                if (entries.Count < 1) //There is no attachment in the zip. 
                    return;

                foreach (string fileName in entries)
                {
                    byte[] bytes = extractor.GetFileBytes(fileName);
                    // An entry named a.pdf is stored as Attachments/a.pdf, since the enum value is
                    // rendered by its name.
                    string path  = SubmissionPackagePaths.Attachments + "/" + fileName;
                    zipArchiveBuilder.Add(path, bytes);
                }

            }
        }
        /// <summary>
        /// The attachment is recorded in the collection before the size check, so data over
        /// 62914559 bytes is listed in Attachments but not written to the archive.
        /// </summary>
        public void AddAttachment(IBinaryAttachment attachment)
        {
            attachments.Add(attachment);
            using (MemoryStream ms = new MemoryStream(attachment.Data))
            {
                if (ms.Length > 62914559) return;
                    zipArchiveBuilder.Add(SubmissionPackagePaths.Attachments + "/" + attachment.DocumentName, ms);
            }
        }
        /// <summary>
        /// Federal counterpart of AddAttachment(string): reads the zip file, adds its entries under
        /// the IRS root and then deletes the file.
        /// </summary>
        public void AddFederalAttachment(string attachmentFileName)
        {
            if (string.IsNullOrEmpty(attachmentFileName))
                throw new ArgumentNullException("attachmentFileName", "attachmentFileName cannot be null or empty!");
            if (!(File.Exists(attachmentFileName))) throw new FileNotFoundException(attachmentFileName+"not found!");

            using (FileStream fs = new FileStream(attachmentFileName, FileMode.Open))
            {
                byte[] bytes = new byte[fs.Length];
                fs.Position = 0;
                fs.Read(bytes, 0, bytes.Length);
                AddFederalAttachment(attachmentFileName, bytes);
            }
            File.Delete(attachmentFileName);
        }
        /// <summary>
        /// Same as AddAttachment with bytes, but entries go under IRSRoot/Attachments, so a.pdf
        /// becomes IRSRoot/Attachments/a.pdf.
        /// </summary>
        public void AddFederalAttachment(string attachmentFileName, byte[] attachmentZip)
        {
            if (string.IsNullOrEmpty(attachmentFileName))
                throw new ArgumentNullException("attachmentFileName", "attachmentFileName cannot be null or empty!");
            if (attachmentZip.Length == 0)
                throw new ArgumentOutOfRangeException("attachmentZip", "Attachment container cannot be empty!");

            using (MemoryStream zipStream = new MemoryStream(attachmentZip))
            {
                ZipArchiveExtractor extractor = new ZipArchiveExtractor(zipStream);
                List<string> entries = extractor.ArchiveEntryFileNames;

                //There is no attachment in the container. 
                if (entries.Count < 1) return;   

                foreach (string fileName in entries)
                {
                    byte[] bytes = extractor.GetFileBytes(fileName);
                    string path  = SubmissionPackagePaths.IRSRoot + "/" + SubmissionPackagePaths.Attachments + "/" + fileName;
                    zipArchiveBuilder.Add(path, bytes);
                }
            }
        }
        /// <summary>
        /// As with AddAttachment, the attachment is recorded in irsAttachments even when its data
        /// exceeds the size limit and is not written.
        /// </summary>
        public void AddFederalAttachment(IBinaryAttachment attachment)
        {
            irsAttachments.Add(attachment);
            using (MemoryStream ms = new MemoryStream(attachment.Data))
            {
                string path = SubmissionPackagePaths.IRSRoot + "/" + SubmissionPackagePaths.Attachments;
                if (ms.Length > 62914559) return;
                zipArchiveBuilder.Add(path + "/" + attachment.DocumentName, ms);
            }
        }
        /// <summary>
        /// Names the package after the submission id, so id ABC writes ABC.zip relative to the
        /// current working directory.
        /// </summary>
        public void Build()
        {
            if (string.IsNullOrEmpty(this.SubmissionID)) throw new Exception("SubmissionID must be set");

            this.Build(this.SubmissionID + ".zip");
        }
        /// <summary>
        /// Writes the whole archive and overwrites any existing file; the size limit is checked
        /// only in ToByteArray.
        /// </summary>
        public void Build(string submissionPackageFileName)
        {
            if (string.IsNullOrEmpty(submissionPackageFileName)) throw new ArgumentNullException("submissionPackageFileName");

            File.WriteAllBytes(submissionPackageFileName, zipArchiveBuilder.ToBytes());   
        }
        public byte[] ToByteArray()
        {
            if (zipArchiveBuilder.ByteCount() > maxSubmissionPackageSizeByteCount) throw new Exception("submission package byte size exceeded");

            return zipArchiveBuilder.ToBytes();
        }

        /// <summary>
        /// Binds the efile prefix to the IRS efile namespace URI through an xmlns:efile attribute
        /// on the root element, so style sheets and output can use efile-prefixed names; the
        /// document must have a root element.
        /// </summary>
        protected static void AddEfileNamespacePrefixToManifest(ref XmlDocument xml)
        {
            XmlAttribute attribute = xml.CreateAttribute("xmlns:efile");
            attribute.Value = "http://www.irs.gov/efile";
            xml.DocumentElement.SetAttributeNode(attribute);
        }

        /// <summary>
        /// Only Forms and IRSRoot are accepted. With id 123, Forms gives Forms/123.xml and IRSRoot
        /// gives irs/Forms/123.xml.
        /// </summary>
        private static string GetEfileSubmissionPackagePath(SubmissionPackagePaths path, string submissionId)
        {
            if (path != SubmissionPackagePaths.Forms && path != SubmissionPackagePaths.IRSRoot) 
                throw new Exception("Invalid path for efile item");
            if (string.IsNullOrEmpty(submissionId)) submissionId = "submission";

            string efilePath = SubmissionPackagePaths.Forms + "/" + submissionId + ".xml";
            if (path == SubmissionPackagePaths.IRSRoot) efilePath = "irs/" + SubmissionPackagePaths.Forms + "/" + submissionId + ".xml";

            return efilePath;
        }
        /// <summary>
        /// ITwEfile callers reach this method too, so an ITwEfile ends up in the IEfile fields. The
        /// submission id is overwritten on every call, while path values other than Forms and
        /// IRSRoot record only the id.
        /// </summary>
        protected void SetEfile(SubmissionPackagePaths path, IEfile efile)
        {
            submissionId = efile.SubmissionId;

            switch (path)
            {
                case SubmissionPackagePaths.Forms:
                    this.efile = efile;
                    break;
                case SubmissionPackagePaths.IRSRoot:
                    this.irsEfile = efile;
                    break;
            }
        }
        /// <summary>
        /// IRSRoot gets the literal irs/ prefix, like federal efiles; SubmissionRoot and any other
        /// path value give the same unprefixed manifest path.
        /// </summary>
        protected string GetManifestPath(SubmissionPackagePaths path)
        {
            switch (path)
            {
                case SubmissionPackagePaths.SubmissionRoot:
                    return SubmissionPackagePaths.SubmissionRoot + PackagerConstants.ManifestFileName;
                case SubmissionPackagePaths.IRSRoot:
                    return "irs/" + SubmissionPackagePaths.SubmissionRoot + PackagerConstants.ManifestFileName;
            }
            return SubmissionPackagePaths.SubmissionRoot + PackagerConstants.ManifestFileName;
        }
        /// <summary>
        /// Shared by the style-sheet-URI overloads. The stream is rewound before loading because
        /// callers may hand it over positioned anywhere.
        /// </summary>
        private void AddEfile(SubmissionPackagePaths path, string submissionId, string styleSheetUri, Stream stream)
        {
            XmlDocument xml = new XmlDocument();

            stream.Position = 0;
            xml.Load(stream);

            // apply style sheet
            if (string.IsNullOrEmpty(styleSheetUri) == false && File.Exists(styleSheetUri) == true)
            {
                // Any transform failure is swallowed, so the efile is then saved untransformed.
                try 
                {
                    XmlTransformer.DoTransformXml(ref xml, styleSheetUri, new XsltArgumentList(), new XsltSettings());
                }
                catch 
                {
                    // no error if the if style sheet fails to transform
                }
            }

            // always save as UTF-8
            MemoryStream xmlStream = new MemoryStream();
            using (StreamWriter xmlWriter = new StreamWriter(xmlStream, new UTF8Encoding(false)))
            {
                xml.Save(xmlWriter);

                zipArchiveBuilder.Add(GetEfileSubmissionPackagePath(path, submissionId), xmlStream);
            }
        }
        /// <summary>
        /// Unlike the efile path, style sheet errors here propagate to the caller.
        /// </summary>
        private void AddManifest(SubmissionPackagePaths path, Stream manifest, string styleSheetUri, bool applyTWOCANonResHack = false)
        {
            manifest.Position = 0;
            this.submissionManifest.Load(manifest);

            AddEfileNamespacePrefixToManifest(ref this.submissionManifest);

            // apply style sheet
            if (string.IsNullOrEmpty(styleSheetUri) == false && File.Exists(styleSheetUri) == true)
            {
                XmlTransformer.DoTransformXml(ref this.submissionManifest, styleSheetUri, new XsltArgumentList(), new XsltSettings());
            }

            // When the flag is set, the text of the first SubmissionType element is replaced with
            // "540NR" after any style sheet has run, so the replacement is what gets saved.
            if(applyTWOCANonResHack)
            {
                XmlNodeList nodeList = this.submissionManifest.DocumentElement.GetElementsByTagName("SubmissionType");
                if(nodeList != null)
                    nodeList[0].InnerText = "540NR";
            }
            // always save as UTF-8
            MemoryStream xmlStream = new MemoryStream();
            using (StreamWriter xmlWriter = new StreamWriter(xmlStream, new UTF8Encoding(false)))
            {
                this.submissionManifest.Save(xmlWriter);

                this.zipArchiveBuilder.Add(GetManifestPath(path), xmlStream);
            }
        }
	}
}
