/*
 * Builds a small XML manifest in memory from an efile and returns it as a stream rewound to its
 * start, ready for a caller to read or copy.
 */
using System.IO;
using System.Xml;
using Sollavo.Taxes.ElectronicFiling.Proxy;

namespace Sollavo.Taxes.ElectronicFiling
{
    public class SubmissionManifestBuilder
    {
        private const string EfileNamespace = "http://www.irs.gov/efile";

        // the state submission manifest of an efile; an ITwEfile adds its submission type and category
        public Stream BuildSubmissionManifest(string agencyId, IEfile efile)
        {
            ITwEfile twEfile = efile as ITwEfile;
            XmlDocument manifest = new XmlDocument();
            XmlElement root = manifest.CreateElement("StateSubmissionManifest", EfileNamespace);
            manifest.AppendChild(root);

            AddElement(root, "SubmissionId", efile.SubmissionId);
            AddElement(root, "AgencyId", agencyId);
            // A plain IEfile still gets a SubmissionType element, only empty; the category element
            // appears only for an ITwEfile, as its enum member name, such as OtherStateForm537.
            AddElement(root, "SubmissionType", twEfile == null ? "" : twEfile.StateSubmissionTyp);
            if (twEfile != null) AddElement(root, "SubmissionCategoryCd", twEfile.SubmissionCategoryCd.ToString());

            MemoryStream manifestStream = new MemoryStream();
            manifest.Save(manifestStream);
            manifestStream.Position = 0;
            return manifestStream;
        }

        private static void AddElement(XmlElement parent, string name, string value)
        {
            // Children take the root's namespace, so they serialize without an empty xmlns
            // declaration.
            XmlElement element = parent.OwnerDocument.CreateElement(name, EfileNamespace);
            element.InnerText = value;
            parent.AppendChild(element);
        }
    }
}
