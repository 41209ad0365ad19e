/*
 * Checks how CustomUIXmlMerger folds several ribbon customUI documents, given as file paths or
 * XmlDocuments, into one. Tabs are matched by idMso and groups by id, and controls are appended in
 * order of Add. The merger rejects a tab without idMso and a document that lacks the
 * customUI/ribbon/tabs path. Ui wraps tab markup in that path.
 */
using System;
using System.IO;
using System.Xml;
using talvivia.Ol2007Utils;
using Xunit;

namespace talvivia.Ol2007Utils.Tests
{
    public class CustomUIXmlMergerTests
    {
        static XmlDocument Ui(string pTabs)
        {
            var doc = new XmlDocument();
            doc.LoadXml("<customUI><ribbon><tabs>" + pTabs + "</tabs></ribbon></customUI>");
            return doc;
        }

        [Fact]
        public void MergesTabsGroupsAndControls()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<customUI><ribbon><tabs><tab idMso='TabMail'><group id='g1'><button id='a'/></group></tab></tabs></ribbon></customUI>");
            var first = Ui("<tab idMso='TabMail'><group id='g1'><button id='b'/></group><group id='g2'/></tab>");
            var merger = new CustomUIXmlMerger();
            try
            {
                merger.Add(file);
                merger.Add(first);
                merger.Add(Ui("<tab idMso='TabCalendar'><group id='g3'/></tab>"));
            }
            finally
            {
                File.Delete(file);
            }

            // The file was deleted after Add, so the merged result does not depend on it.
            XmlDocument merged = merger.Document;
            Assert.Equal("a,b", string.Join(",", Ids(merged, "//tab[@idMso='TabMail']/group[@id='g1']/button")));
            Assert.Equal("g1,g2", string.Join(",", Ids(merged, "//tab[@idMso='TabMail']/group")));
            // TabCalendar is added as a second tab, while both TabMail inputs collapse into one.
            Assert.Equal(2, merged.SelectNodes("//tab").Count);
            // The test expects the added document itself to stay unchanged, with its single
            // button.
            Assert.Single(first.SelectNodes("//button"));
        }

        [Fact]
        public void MissingIdMsoOrWrongRootThrows()
        {
            var merger = new CustomUIXmlMerger();
            // Document is null until the first Add.
            Assert.Null(merger.Document);
            merger.Add(Ui("<tab idMso='TabMail'/>"));
            var ex = Assert.Throws<Exception>(() => merger.Add(Ui("<tab id='custom'/>")));
            Assert.Equal("Expected attribute not found: idMso", ex.Message);

            var wrong = new XmlDocument();
            wrong.LoadXml("<customUI><tabs/></customUI>");
            Assert.Throws<Exception>(() => merger.Add(wrong));
        }

        static string[] Ids(XmlDocument pDoc, string pXPath)
        {
            XmlNodeList nodes = pDoc.SelectNodes(pXPath);
            string[] ids = new string[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
            {
                ids[i] = nodes[i].Attributes["id"].Value;
            }
            return ids;
        }
    }
}
