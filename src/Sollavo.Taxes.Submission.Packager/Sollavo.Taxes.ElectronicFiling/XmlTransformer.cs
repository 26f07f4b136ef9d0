/*
 * Applies an XSLT style sheet by loading it afresh on each call, transforming into memory and
 * parsing the output back; xml is replaced only after that parse succeeds, so any failure leaves
 * the caller's document unchanged.
 */
using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace Sollavo.Taxes
{
    public static class XmlTransformer
    {
        // transforms xml with the style sheet at styleSheetUri and hands the result back in xml
        public static void DoTransformXml(ref XmlDocument xml, string styleSheetUri, XsltArgumentList args, XsltSettings settings)
        {
            XslCompiledTransform transform = new XslCompiledTransform();
            transform.Load(styleSheetUri, settings, new XmlUrlResolver());

            using (MemoryStream transformStream = new MemoryStream())
            {
                transform.Transform(xml, args, transformStream);

                transformStream.Position = 0;
                XmlDocument result = new XmlDocument();
                result.Load(transformStream);
                xml = result;
            }
        }
    }
}
