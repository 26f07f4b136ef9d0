/*
 * Checks the CoBusinessDefaultEfile plug-in through the ISubmissionPackage contract, and the
 * packager host's Main, by packing small returns, manifests and attachments and then unpacking the
 * zip to check entry names, order and XML. xUnit creates a new instance for each test, so each
 * test gets its own temporary folder and package, and Dispose deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using CO.Partnership.Default;
using Sollavo.Taxes.ElectronicFiling;
using Sollavo.Taxes.ElectronicFiling.Proxy;
using Sollavo.Taxes.ElectronicFiling.SubmissionPackager;
using Xunit;

namespace Sollavo.Taxes.Submission.Packager.Tests
{
    public class CoBusinessDefaultEfileTests : IDisposable
    {
        private const string EfileNamespace = "http://www.irs.gov/efile";
        /// <summary>
        /// Copies the source's root inside a Wrapped root, so after the transform the original root
        /// is Wrapped's first child.
        /// </summary>
        private const string WrapStyleSheet =
            "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>" +
            "<xsl:template match='/'><Wrapped><xsl:copy-of select='*'/></Wrapped></xsl:template></xsl:stylesheet>";

        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        private readonly ISubmissionPackage package = new CoBusinessDefaultEfile();

        // efiles as the packager host hands them in
        private class Efile : IEfile
        {
            /// <summary>
            /// These defaults give the entry name Forms/0001.xml and a root named Return when no
            /// transform applies.
            /// </summary>
            public byte[] Data { get; set; } = Encoding.UTF8.GetBytes("<Return><Amount>10</Amount></Return>");
            public string SubmissionId { get; set; } = "0001";
            public string AgencyId { get; set; } = "CO";
        }

        private class TwEfile : Efile, ITwEfile
        {
            public SubmissionCategoryType SubmissionCategoryCd { get; set; }
            public string StateSubmissionTyp { get; set; } = "CO";
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void StateReturn_IsSavedAsUtf8WithoutBom_WithTheStyleSheetApplied()
        {
            package.AddEfile(SubmissionPackagePaths.Forms, new TwEfile(), WriteFile("wrap.xsl", Encoding.UTF8.GetBytes(WrapStyleSheet)));

            // A first byte of < rather than the UTF-8 byte order mark shows the return was saved
            // without one.
            byte[] form = Entries(package.ToByteArray())["Forms/0001.xml"];
            Assert.Equal((byte)'<', form[0]);
            Assert.Equal("Wrapped", Xml(form).DocumentElement.Name);
        }

        [Fact]
        public void StateReturn_FailingStyleSheetIsIgnored()
        {
            package.AddEfile(SubmissionPackagePaths.Forms, new TwEfile(), WriteFile("broken.xsl", Encoding.UTF8.GetBytes("<xsl:stylesheet")));

            // The style sheet is truncated, yet the entry still holds the untransformed return.
            Assert.Equal("Return", Xml(Entries(package.ToByteArray())["Forms/0001.xml"]).DocumentElement.Name);
        }

        [Fact]
        public void Efile_GoesOnlyToFormsOrIrsRoot()
        {
            // Assert.Throws matches the exact type, so the plug-in must throw Exception itself,
            // not a subclass.
            Exception error = Assert.Throws<Exception>(() => package.AddEfile(SubmissionPackagePaths.Attachments, new TwEfile()));
            Assert.Equal("Invalid path for efile item", error.Message);
        }

        [Fact]
        public void FederalReturn_FromFile_GoesToIrsForms()
        {
            package.AddEfile(SubmissionPackagePaths.IRSRoot, WriteFile("federal.xml", new Efile().Data), "F001");

            // A federal return added from a file lands under irs/Forms, named by the given id; a
            // nonexistent file throws FileNotFoundException.
            Assert.Equal("Return", Xml(Entries(package.ToByteArray())["irs/Forms/F001.xml"]).DocumentElement.Name);
            Assert.Throws<FileNotFoundException>(() => package.AddEfile(SubmissionPackagePaths.IRSRoot, Path.Combine(folder, "none.xml"), "F001"));
        }

        [Theory]
        [InlineData(SubmissionCategoryType.OtherStateForm537, "1065")]
        [InlineData(SubmissionCategoryType.StateReturn, "CO")]
        public void Manifest_FromTwEfile_Takes1065ForForm537(SubmissionCategoryType category, string submissionType)
        {
            package.AddManifest(SubmissionPackagePaths.SubmissionRoot, new TwEfile { SubmissionCategoryCd = category });

            // For OtherStateForm537 the SubmissionType is 1065, although the efile's
            // StateSubmissionTyp is CO; for StateReturn the CO passes through. Every element sits
            // in the efile namespace.
            XmlElement manifest = Xml(Entries(package.ToByteArray())["SubmissionRoot/manifest.xml"]).DocumentElement;
            Assert.Equal(EfileNamespace, manifest.NamespaceURI);
            Assert.Equal("0001", manifest["SubmissionId", EfileNamespace].InnerText);
            Assert.Equal("CO", manifest["AgencyId", EfileNamespace].InnerText);
            Assert.Equal(submissionType, manifest["SubmissionType", EfileNamespace].InnerText);
            Assert.Equal(category.ToString(), manifest["SubmissionCategoryCd", EfileNamespace].InnerText);
        }

        [Fact]
        public void Manifest_FromEfile_With540NROption()
        {
            package.AddManifest(SubmissionPackagePaths.SubmissionRoot, new Efile(), "", true);

            XmlElement manifest = Xml(Entries(package.ToByteArray())["SubmissionRoot/manifest.xml"]).DocumentElement;
            // With the bool set and a plain Efile, SubmissionType becomes 540NR.
            Assert.Equal("540NR", manifest["SubmissionType", EfileNamespace].InnerText);
        }

        [Fact]
        public void CompiledTransform_AppliesToReturnAndManifest()
        {
            package.AddEfile(SubmissionPackagePaths.Forms, new TwEfile(), WrapTransform());
            package.AddManifest(SubmissionPackagePaths.SubmissionRoot, new TwEfile(), WrapTransform());
            ISubmissionPackage bytesPackage = new CoBusinessDefaultEfile();
            bytesPackage.AddManifest(SubmissionPackagePaths.IRSRoot, Encoding.UTF8.GetBytes("<Manifest/>"), WrapTransform());

            Dictionary<string, byte[]> entries = Entries(package.ToByteArray());
            // The wrap transform puts the original root under Wrapped, so its first child names
            // what was packed.
            Assert.Equal("Return", Xml(entries["Forms/0001.xml"]).DocumentElement.FirstChild.Name);
            Assert.Equal("StateSubmissionManifest", Xml(entries["SubmissionRoot/manifest.xml"]).DocumentElement.FirstChild.Name);
            // A byte manifest added to IRSRoot in a separate package goes to
            // irs/SubmissionRoot/manifest.xml, and its root gains an efile namespace declaration.
            XmlElement bytesManifest = (XmlElement)Xml(Entries(bytesPackage.ToByteArray())["irs/SubmissionRoot/manifest.xml"]).DocumentElement.FirstChild;
            Assert.Equal("Manifest", bytesManifest.Name);
            Assert.Equal(EfileNamespace, bytesManifest.GetAttribute("xmlns:efile"));
        }

        [Fact]
        public void Attachments_FromZipContainerFile_AndSingle()
        {
            // The container holds one file and one folder entry; only the file is expected in the
            // package.
            string container = WriteFile("attachments.zip", Zip("a.pdf", "docs/"));
            package.AddAttachment(container);
            package.AddAttachment(new BinaryAttachment { DocumentName = "b.pdf", Data = new byte[] { 1 } });

            Dictionary<string, byte[]> entries = Entries(package.ToByteArray());
            // The container file is expected to be gone afterwards, and only the single
            // BinaryAttachment ends up in Attachments, not the zip's contents.
            Assert.False(File.Exists(container));
            Assert.Equal(new[] { "Attachments/a.pdf", "Attachments/b.pdf" }, entries.Keys);
            Assert.Equal("a.pdf", Encoding.UTF8.GetString(entries["Attachments/a.pdf"]));
            Assert.Single(package.Attachments);
        }

        [Fact]
        public void FederalAttachments_GoToIrsRootAttachments()
        {
            package.AddFederalAttachment("irs.zip", Zip("c.pdf"));
            package.AddFederalAttachment(new BinaryAttachment { DocumentName = "d.pdf", Data = new byte[] { 1 } });

            // Federal attachments sit under IRSRoot/Attachments, unlike the federal efile's irs/
            // prefix, and only the single one is kept in IrsAttachments.
            Assert.Equal(new[] { "IRSRoot/Attachments/c.pdf", "IRSRoot/Attachments/d.pdf" }, Entries(package.ToByteArray()).Keys);
            Assert.Single(package.IrsAttachments);
        }

        [Fact]
        public void Build_WithoutSubmissionId_Throws()
        {
            // On a fresh package, Build throws a plain Exception with this message.
            Exception error = Assert.Throws<Exception>(() => package.Build());
            Assert.Equal("SubmissionID must be set", error.Message);
        }

        [Fact]
        public void BuildToFile_WritesTheSameEntriesAsToByteArray()
        {
            package.AddEfile(SubmissionPackagePaths.Forms, new TwEfile());
            string packageFile = Path.Combine(folder, "package.zip");
            package.Build(packageFile);

            // Building to a file and ToByteArray give the same entry names, here just
            // Forms/0001.xml.
            Assert.Equal(Entries(package.ToByteArray()).Keys, Entries(File.ReadAllBytes(packageFile)).Keys);
            Assert.Single(Entries(File.ReadAllBytes(packageFile)));
        }

        [Fact]
        public void PackagerHost_LoadsThePluginByItsKey_AndPacksTheReturn()
        {
            string packageFile = Path.Combine(folder, "package.zip");
            // The arguments come in the order Main expects: return file, submission id, agency,
            // category name, output zip and attachments zip.
            string[] args = { WriteFile("return.xml", new Efile().Data), "0001", "CO", "OtherStateForm537", packageFile, WriteFile("attachments.zip", Zip("a.pdf")) };

            // With no arguments, Main fails the length check and returns 1 before touching any
            // file.
            Assert.Equal(1, PackagerHost.Program.Main(new string[0]));
            // This run needs the plug-in assembly named by PluginKey in the test's base directory,
            // where LoadPlugin looks for it.
            Assert.Equal(0, PackagerHost.Program.Main(args));
            // The expected entries follow the order in which Main adds them: the return, the
            // manifest, then the attachment.
            Assert.Equal(new[] { "Forms/0001.xml", "SubmissionRoot/manifest.xml", "Attachments/a.pdf" }, Entries(File.ReadAllBytes(packageFile)).Keys);
        }

        private string WriteFile(string name, byte[] content)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        private static XslCompiledTransform WrapTransform()
        {
            XslCompiledTransform transform = new XslCompiledTransform();
            transform.Load(XmlReader.Create(new StringReader(WrapStyleSheet)));
            return transform;
        }

        private static XmlDocument Xml(byte[] bytes)
        {
            XmlDocument xml = new XmlDocument();
            xml.Load(new MemoryStream(bytes));
            return xml;
        }

        // a zip whose files hold their own names; a name ending in / is a folder
        private static byte[] Zip(params string[] names)
        {
            MemoryStream zip = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create))
            {
                foreach (string name in names)
                {
                    using (Stream entry = archive.CreateEntry(name).Open())
                    {
                        if (!name.EndsWith("/")) entry.Write(Encoding.UTF8.GetBytes(name));
                    }
                }
            }
            // ToArray runs after the archive is disposed, which is when the central directory is
            // written; MemoryStream.ToArray still works on the closed stream.
            return zip.ToArray();
        }

        private static Dictionary<string, byte[]> Entries(byte[] zip)
        {
            Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>();
            using (ZipArchive archive = new ZipArchive(new MemoryStream(zip)))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    MemoryStream content = new MemoryStream();
                    entry.Open().CopyTo(content);
                    // Folder entries are kept here too, with empty content; a repeated name keeps
                    // the last entry.
                    entries[entry.FullName] = content.ToArray();
                }
            }
            return entries;
        }
    }
}
