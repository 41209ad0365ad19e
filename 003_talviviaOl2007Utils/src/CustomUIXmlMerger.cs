using System;
using System.Xml;

namespace talvivia.Ol2007Utils {
  /// <summary>Merges two custom UI Xml documents.</summary>
  public class CustomUIXmlMerger {

    protected XmlDocument mDoc;

    /// <summary>The merged document.</summary>
    public XmlDocument Document {
      get {
        if (mDoc == null) {
          return null;
        } else {
          // Returns a clone so callers cannot change the maintained document through the returned
          // copy; null until the first Add.
          return (XmlDocument)mDoc.Clone();
        }
      }
    }

    /// <summary>Merges the document at the given path into the maintained document.</summary>
    /// <param name="pXmlFilePath">The path to the document to merge in.</param>
    public void Add(string pXmlFilePath) {
      XmlDocument doc = Load(pXmlFilePath);
      // A freshly loaded document has no other owner, so it is adopted without cloning.
      Add(doc, false);
    }

    /// <summary>Merges the document into the maintained document.</summary>
    /// <param name="pDoc">The document to merge in.</param>
    public void Add(XmlDocument pDoc) {
      // Caller-supplied documents are cloned because the first one added becomes the maintained
      // document and later merges would otherwise modify the caller's copy.
      Add(pDoc, true);
    }

    /// <summary>Merges the document in the maintained document, optionally cloning the given
    /// document first.</summary>
    /// <param name="pDoc">The document to merge into the maintained document.</param>
    /// <param name="pClone">True to clone the given document before merging.</param>
    protected void Add(XmlDocument pDoc, bool pClone) {
      XmlDocument doc = pDoc;
      if (pClone) {
        doc = (XmlDocument)pDoc.Clone();
      }
      // The first document added becomes the base; every later document is merged into it, so its
      // tab and group order comes first.
      if (mDoc == null) {
        mDoc = doc;
      } else {
        Merge(doc, mDoc);
      }
    }

    /// <summary>Merges the source document into the target document.</summary>
    /// <param name="pFromDoc">Source Document.</param>
    /// <param name="pToDoc">Target document.</param>
    internal static void Merge(XmlDocument pFromDoc, XmlDocument pToDoc) {
      XmlNode fromTabsNode = GetTabsNode(pFromDoc);
      XmlNode toTabsNode = GetTabsNode(pToDoc);
      MergeTabNodes(fromTabsNode, toTabsNode, pToDoc);
    }

    /// <summary>Create and return an XML document from the specified path.</summary>
    /// <param name="pFilePath">XML file to load.</param>
    /// <returns>XmlDocument object.</returns>
    public static XmlDocument Load(string pFilePath) {
      using (XmlTextReader custReader = new XmlTextReader(pFilePath)) {
        // With no resolver, external DTDs and entities referenced by the file are not fetched
        // while loading.
        custReader.XmlResolver = null;
        XmlDocument xDoc = new XmlDocument();
        xDoc.Load(custReader);
        return xDoc;
      }
    }

    /// <summary>Get the tabs node of the specified document.</summary>
    /// <param name="pDoc">The document to be processed.</param>
    /// <returns>The tabs node of the given document.</returns>
    internal static XmlNode GetTabsNode(XmlDocument pDoc) {
      // Only the first child is checked at each level, so a comment or whitespace node ahead of
      // ribbon or tabs makes the check throw.
      string expectedNodeName = "customUI";
      XmlElement customUINode = pDoc.DocumentElement;
      NodeNameCheck(customUINode, expectedNodeName);
      expectedNodeName = "ribbon";
      XmlNode ribbonNode = customUINode.FirstChild;
      NodeNameCheck(ribbonNode, expectedNodeName);
      expectedNodeName = "tabs";
      XmlNode tabsNode = ribbonNode.FirstChild;
      NodeNameCheck(tabsNode, expectedNodeName);
      return tabsNode;
    }

    /// <summary>Check that the given node is the one expected and throw if not.</summary>
    /// <param name="pNode">Node to match against the expected name.</param>
    /// <param name="pExpected">Name expected for the given node.</param>
    internal static void NodeNameCheck(XmlNode pNode, string pExpected) {
      // Compares the qualified name, case-sensitively, so a prefixed element such as "x:customUI"
      // fails the check.
      if (!pNode.Name.Equals(pExpected)) {
        throw new Exception(
          string.Format("unexpected node: expected={0} was={1}",
            pExpected,
            pNode.Name));
      }
    }

    /// <summary>Merges source tab nodes into the destination document tabs node.</summary>
    /// <param name="pFromTabsNode">The source tabs node to be merged.</param>
    /// <param name="pToTabsNode">The target tabs node for the merge.</param>
    /// <param name="pToDoc">The target document.</param>
    internal static void MergeTabNodes(XmlNode pFromTabsNode,
        XmlNode pToTabsNode, XmlDocument pToDoc) {
      // Tabs are matched by idMso, so only built-in tabs merge; a source tab lacking idMso, or any
      // existing target tab lacking it, makes FindMatch throw.
      foreach (XmlNode fromNode in pFromTabsNode) {
        XmlNode toNode = FindMatch(pToTabsNode, fromNode, "idMso");
        if (toNode == null) {
          XmlNode newToNode = pToDoc.ImportNode(fromNode, true);
          // A tab absent from the target is copied whole, with all its groups, to the end of the
          // tabs list.
          pToTabsNode.AppendChild(newToNode);
        } else {
          MergeGroupNodes(fromNode, toNode, pToDoc);
        }
      }
    }

    /// <summary>Merge the group nodes of the source tab node into the destination tab node.</summary>
    /// <param name="pFromTabNode">Source tab node to merge.</param>
    /// <param name="pToTabNode">Destination tab node.</param>
    /// <param name="pToDoc">Target document.</param>
    internal static void MergeGroupNodes(XmlNode pFromTabNode,
        XmlNode pToTabNode, XmlDocument pToDoc) {
      foreach (XmlNode fromNode in pFromTabNode) {
        // Groups are matched by id; a group present in both documents keeps its target position
        // and gains the source controls.
        XmlNode toNode = FindMatch(pToTabNode, fromNode, "id");
        if (toNode == null) {
          XmlNode newToNode = pToDoc.ImportNode(fromNode, true);
          pToTabNode.AppendChild(newToNode);
        } else {
          // Controls are appended without checking for duplicates, so merging the same document
          // twice repeats every control in shared groups.
          AppendChildNodes(fromNode, toNode, pToDoc);
        }
      }
    }

    /// <summary>Append source group node's child nodes onto the end of destination node's children.</summary>
    /// <param name="pFromGroupNode">source group node</param>
    /// <param name="pToGroupNode">destination group node</param>
    /// <param name="pToDoc">target document</param>
    private static void AppendChildNodes(XmlNode pFromGroupNode,
        XmlNode pToGroupNode, XmlDocument pToDoc) {
      foreach (XmlNode fromNode in pFromGroupNode) {
        // ImportNode with deep=true copies the node with its subtree into the target document,
        // since a node owned by another document cannot be appended directly.
        XmlNode newToNode = pToDoc.ImportNode(fromNode, true);
        pToGroupNode.AppendChild(newToNode);
      }
    }

    /// <summary>Get the node matching the given node's unique attribute from the provided node's children.</summary>
    /// <param name="pNode">Node whose children are searched.</param>
    /// <param name="pChild">Node whose attribute value is to be matched.</param>
    /// <param name="pMatchAttribute">Name of the attribute used for matching.</param>
    /// <returns>The matching node or null.</returns>
    internal static XmlNode FindMatch(XmlNode pNode, XmlNode pChild,
        string pMatchAttribute) {
      // The match attribute is required on both sides; a missing one throws instead of being
      // treated as no match.
      XmlNode reqAttributeNode = pChild.Attributes.GetNamedItem(pMatchAttribute);
      if (reqAttributeNode == null) {
        throw new Exception("Expected attribute not found: " + pMatchAttribute);
      }
      foreach (XmlNode node in pNode.ChildNodes) {
        // Every existing child is checked before any match is returned, so one child without the
        // attribute fails the search even when a later child would match.
        XmlNode attributeNode = node.Attributes.GetNamedItem(pMatchAttribute);
        if (attributeNode == null) {
          throw new Exception("Expected attribute not found: " + pMatchAttribute);
        }
        // Values are compared with ordinal, case-sensitive equality.
        if (reqAttributeNode.Value.Equals(attributeNode.Value)) {
          return node;
        }
      }
      // Null tells the caller to append the source node as new.
      return null;
    }

  }
}
