/*
 * Turns help data into an XML file built from a template. FillData checks which of two help types
 * it received, and the matching fill method copies a template and a stylesheet from the
 * application folder to the temp folder, loads the template copy and edits the loaded document.
 * FillData then saves the document over that copy, whose location Path exposes. Each section
 * follows the same pattern: an element already in the template is the pattern for repeated
 * entries, which are cloned and overwritten. The template's layout therefore decides which paths
 * and child positions the code can rely on.
 */
using FenreRix.ScriptEditor.Shared;
using FenreRix.ScriptEditor.Shared.Properties;
using FenreRix.Engine.Shared;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace FenreRix.ScriptEditor.Shared
{
    class DataToXML
    {
        #region URI of Files

        /// <summary>
        /// These templates and stylesheets are read from the application's base directory. The two
        /// _TMP names are the fixed names the stylesheets get in the temp folder, while templates
        /// are copied under a fresh GUID name.
        /// </summary>
        private const string TEMPLATE_XML_PATH = "template.xml";
        private const string SCHEMA_XSL_PATH = "HelpSchema.xsl";

        /// <summary>
        /// The underscore variants serve the about-text path (FillSpecTextInXML); the others serve
        /// the command help path (FillStructInXML).
        /// </summary>
        private const string SCHEMA_FOR_TEXT_XSL_PATH = "HelpSchema_.xsl";

        private const string SCHEMA_XSL_PATH_TMP = "schema.xsl";
        private const string SCHEMA_FOR_TEXT_XSL_PATH_TMP = "schema_.xsl";

        private const string TEMPLATE_FOR_TEXT_XML_PATH = "template_.xml";

        #endregion URI of Files

        public const string EXTENSIONS_FILE = ".xml";

        #region TAG NAME

        /// <summary>
        /// Element names looked up in the templates, either anywhere in the document through
        /// GetElementsByTagName or as a direct child of the current node through SelectSingleNode.
        /// </summary>
        public const string TITORIAL_TAG_NAME = "tutorial";
        public const string TITLE_TAG_NAME = "title";
        public const string SYNOPSIS_TAG_NAME = "synopsis";
        public const string SYNTAX_TAG_NAME = "syntax";
        public const string DESCRIPTION_TAG_NAME = "description";
        public const string PARAMETERS_TAG_NAME = "parameters";
        public const string COMMON_PARAM_TAG_NAME = "commonparameters";
        public const string INPUT_TYPE_TAG_NAME = "inputtype";
        public const string RETURN_TYPE_TAG_NAME = "returntype";
        public const string NOTES_TAG_NAME = "notes";
        public const string EXAMPLES_TAG_NAME = "examples";
        public const string LINKS_TAG_NAME = "links";
        public const string HEADER_TAG_NAME = "header";
        public const string ITEMS_TAG_NAME = "items";
        public const string PARAMS_TAG_NAME = "params";
        public const string FIELDNAME_TAG_NAME = "fieldname";
        public const string FIELDINFO_TAG_NAME = "fieldinfo";
        public const string TYPE_TAG_NAME = "type";
        public const string CODE_TAG_NAME = "code";
        public const string URI_TAG_NAME = "uri";
        public const string LINK_TAG_NAME = "link";
        public const string INFORMATION_TAG_NAME = "item";

        #endregion TAG NAME

        /// <summary>
        /// Separator for splitting about text into lines. Because the split keeps empty entries,
        /// "a\r\n\r\nb" yields three items, the middle one empty.
        /// </summary>
        public const string LIMITER = "\r\n";

        /// <summary>
        /// Full path of the temp copy of the template, set by PrepareFile; the document is loaded
        /// from it and saved back to it.
        /// </summary>
        private string m_Path;
        private XmlDocument m_xmlDoc;
        /// <summary>
        /// Kept in a field so the finally block in PrepareFile can close it.
        /// </summary>
        private XmlReader m_xmlReader;
        /// <summary>
        /// The tutorial element of the command template. It is set only on the command path and is
        /// the base of every relative lookup there.
        /// </summary>
        private XmlNode m_root;

        public DataToXML()
        { }

        public string Path { get { return m_Path; } }

        /// <summary>
        /// An object matching either type gets that fill. Save writes over the temp copy made by
        /// that fill's PrepareFile, so m_xmlDoc and m_Path must already have been set by one of the
        /// fills.
        /// </summary>
        public void FillData(object helpData)
        {
            CmdLetHelpInformer data = helpData as CmdLetHelpInformer;
            if (data != null)
                FillStructInXML(data);

            AboutHelpInfo aih = helpData as AboutHelpInfo;
            if (aih != null)
                FillSpecTextInXML(aih);

            m_xmlDoc.Save(m_Path);
        }

        private void PrepareFile(string templateName, string schFile, string templateSchFile)
        {
            // A new GUID per call gives each generated file its own name, which is why the
            // template copy below can use File.Copy without overwrite.
            string sGUID = Guid.NewGuid().ToString() + EXTENSIONS_FILE;

            //Copy the template and schema files to the temp folder
            string sFile_URI_1 = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, templateName);
            string sPath_URI_1 = System.IO.Path.Combine(System.IO.Path.GetTempPath(), sGUID);
            string sFile_URI_2 = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, schFile);
            string sPath_URI_2 = System.IO.Path.Combine(System.IO.Path.GetTempPath(), templateSchFile);

            File.Copy(sFile_URI_1, sPath_URI_1);
            // The stylesheet's temp name is fixed, so overwrite is on and each call replaces the
            // copy left by the previous call.
            File.Copy(sFile_URI_2, sPath_URI_2, true);

            m_Path = sPath_URI_1;

            m_xmlDoc = new XmlDocument();
            m_xmlReader = null;

            try
            {
                XmlTextReader textReader = new XmlTextReader(m_Path);
                // With a null resolver, external resources referenced by the template are not
                // fetched while loading.
                textReader.XmlResolver = null;
                m_xmlReader = textReader;
                m_xmlDoc.Load(m_xmlReader);
            }
            finally
            {
                // Closing the reader releases the temp file before FillData saves to the same
                // path. The null check covers a failure in the reader's constructor.
                if (m_xmlReader != null)
                    m_xmlReader.Close();
            }
        }

        private void FillSpecTextInXML(AboutHelpInfo helpdata)
        {
            PrepareFile(TEMPLATE_FOR_TEXT_XML_PATH, SCHEMA_FOR_TEXT_XSL_PATH, SCHEMA_FOR_TEXT_XSL_PATH_TMP);

            string[] strInfo = helpdata.Text.Split(new string[] { LIMITER }, StringSplitOptions.None);
            FillTextValues(strInfo);

            // With no links, the first title element is blanked instead of any links being listed.
            if (helpdata.Links != null && helpdata.Links.Count > 0)
                FillSpecLinkValues(helpdata.Links);
            else
                ClearTitleForLinks();
        }

        private void ClearTitleForLinks()
        {
            XmlNodeList nodeList = m_xmlDoc.GetElementsByTagName(TITLE_TAG_NAME);
           
            XmlNode node = nodeList.Item(0);

            // Only the text of the first child of the first title element is cleared; the element
            // itself stays in the document.
            node.FirstChild.InnerText = string.Empty;
        }

        private void FillSpecLinkValues(IList<NavigationLinkInfo> info)
        {
            if (info == null)
                return;

            // The flag is false on the first pass only. The first link goes into the template's
            // own link element, and every later link goes into a clone appended after it.
            bool bNeedNewNode = false;
            foreach (NavigationLinkInfo navigationLinkInfo in info)
            {
                AddSpecLinkToFile(bNeedNewNode, navigationLinkInfo.LinkText, navigationLinkInfo.LinkDescription);
                if (!bNeedNewNode) bNeedNewNode = true;
            }
        }

        private void AddSpecLinkToFile(bool IsNeedNewNode, string dataToFile, string description)
        {
            XmlNode node = GetNodeByTag(IsNeedNewNode, LINK_TAG_NAME);

            // The first child gets the description and the second child the link text, so the
            // template's link element needs at least two children in that order.
            node.FirstChild.InnerText = description;
            node.ChildNodes[1].InnerText = dataToFile;
        }

        private void FillTextValues(string[] info)
        {
            // Same first-reuse-then-clone pattern as for links: each text line fills an item
            // element, and the first line reuses the template's item.
            bool bNeedNewNode = false;
            foreach (string str in info)
            {
                ElementToFileForChildTag(INFORMATION_TAG_NAME, bNeedNewNode, str);
                if (!bNeedNewNode) bNeedNewNode = true;
            }
        }

        private void EditTextValue(string path, string itemValue)
        {
            XmlNodeList titleList = m_xmlDoc.GetElementsByTagName(path);
            XmlNode nodeTitle = titleList.Item(0);
            nodeTitle.InnerText = itemValue;
        }

        /// <summary>
        /// Returns the first element with the tag in the whole document, or a deep clone of it
        /// appended as the last child of its parent. The list is live, but clones land after the
        /// original in document order, so Item(0) stays the template element. A clone carries the
        /// original's filled values until the caller overwrites them.
        /// </summary>
        private XmlNode GetNodeByTag(bool IsNeedNewNode, string tag)
        {
            XmlNodeList nodeList = m_xmlDoc.GetElementsByTagName(tag);

            XmlNode currentNode = nodeList.Item(0);

            XmlNode node;
            if (IsNeedNewNode)
            {
                node = currentNode.Clone();
                nodeList.Item(0).ParentNode.AppendChild(node);
            }
            else
            {
                node = currentNode;
            }
            return node;
        }

        /// <summary>
        /// Works like GetNodeByTag one level down: it takes the first child of the first tagged
        /// element and appends its clone inside that element.
        /// </summary>
        private XmlNode GetChildNodeByTag(bool IsNeedNewNode, string TagName)
        {
            XmlNodeList nodeList = m_xmlDoc.GetElementsByTagName(TagName);

            XmlNode currentNode = nodeList.Item(0).FirstChild;

            XmlNode node;
            if (IsNeedNewNode)
            {
                node = currentNode.Clone();
                nodeList.Item(0).AppendChild(node);
            }
            else
            {
                node = currentNode;
            }
            return node;
        }

        private void ElementToFileForChildTag(string TagName, bool IsNeedNewNode, string dataToFile)
        {
            ElementToFileForChildTag(TagName, IsNeedNewNode, dataToFile, false);
        }

        private void ElementToFileForChildTag(string TagName, bool IsNeedNewNode, string dataToFile, bool bChild)
        {
            XmlNode node = bChild ? GetChildNodeByTag(IsNeedNewNode, TagName) : GetNodeByTag(IsNeedNewNode, TagName);

            // This writes into the node's first child, so the tagged element needs a child in the
            // template. InnerText replaces whatever that child held.
            node.FirstChild.InnerText = dataToFile;
        }

        private void FillStructInXML(CmdLetHelpInformer helpData)
        {
            PrepareFile(TEMPLATE_XML_PATH, SCHEMA_XSL_PATH, SCHEMA_XSL_PATH_TMP);

            CmdLetHelpInformer userInfoProvider = helpData;

            // Selecting "tutorial" from the document finds the document element only if it has
            // that name. Every fill below reads m_root, so this must run after PrepareFile and
            // before them.
            m_root = m_xmlDoc.SelectSingleNode(TITORIAL_TAG_NAME);

            FillDetailsInfo(userInfoProvider.Details);

            FillSyntaxItemsToFile(userInfoProvider.Syntax);

            FillDescriptionsInfo(userInfoProvider.Description);

            FillParametersInfo(userInfoProvider.Parameters);

            FillCommonParametersInfo();

            // Input and return types share one method; only the element name and header text
            // differ.
            FillInputReturnTypeValues(INPUT_TYPE_TAG_NAME, Resources.HELP_INPUT_TYPE_TITLE, userInfoProvider.InputTypes);

            FillInputReturnTypeValues(RETURN_TYPE_TAG_NAME, Resources.HELP_RETURN_TYPE_TITLE, userInfoProvider.ReturnValues);

            FillNotesValues(userInfoProvider.AlertSet);

            FillExamplesInfo(userInfoProvider.Examples);

            FillLinkValues(userInfoProvider.RelatedLinks);
        }

        private void FillDetailsInfo(DetailsInfo info)
        {
            // The title is looked up as a direct child of the tutorial element, not anywhere in
            // the document.
            FillString(TITLE_TAG_NAME, info.Name);

            XmlNode node = m_root.SelectSingleNode(SYNOPSIS_TAG_NAME);
            FillString(node, HEADER_TAG_NAME, Resources.HELP_SYNOPSIS_TITLE);
            FillStrings(node, ITEMS_TAG_NAME, info.Description);
        }

        private void FillSyntaxItemsToFile(IList<SyntaxItemInfo> info)
        {
            XmlNode node = m_root.SelectSingleNode(SYNTAX_TAG_NAME);

            FillString(node, HEADER_TAG_NAME, Resources.HELP_SYNTAX_TITLE);

            List<string> syntaxString = new List<string>();

            foreach (SyntaxItemInfo syntaxItemInfo in info.Ensure())
            {
                // Every syntax line ends with the common-parameters text from resources, separated
                // by one space.
                syntaxString.Add(syntaxItemInfo.ToString() + " " + Resources.CMDLET_TLTIP_COMMONPARAMETERS);
            }

            FillStrings(node, ITEMS_TAG_NAME, syntaxString);
        }

        private void FillDescriptionsInfo(IList<string> lst)
        {
            XmlNode node = m_root.SelectSingleNode(DESCRIPTION_TAG_NAME);
            FillString(node, HEADER_TAG_NAME, Resources.HELP_DESCRIPTION_TITLE);
            FillStrings(node, ITEMS_TAG_NAME, lst);
        }

        private void FillParametersInfo(IList<ParametersInfo> data)
        {
            XmlNode node = m_root.SelectSingleNode(PARAMETERS_TAG_NAME);
            FillString(node, HEADER_TAG_NAME, Resources.HELP_PARAMETERS_TITLE);

            XmlNode pmsRoot = node.SelectSingleNode(PARAMS_TAG_NAME);

            // The first child of params is kept as the row pattern before RemoveAll empties the
            // element, attributes included. The detached node can still be cloned, so each
            // parameter gets a fresh unfilled copy, and an empty list leaves params empty.
            XmlNode pmElem = pmsRoot.FirstChild;
            pmsRoot.RemoveAll();

            foreach (ParametersInfo item in data.Ensure())
            {
                XmlNode nd = pmsRoot.AppendChild(pmElem.Clone());
                ParameterDataToFile(nd, item);
            }
        }

        private void ParameterDataToFile(XmlNode node, ParametersInfo data)
        {
            string strValue = string.Empty;

            // Values are joined with no separator and wrapped in angle brackets only when the
            // result isn't empty. Name "Path" with one value "string" gives "-Path <string>"; with
            // no values it gives "-Path " with a trailing space. The brackets are stored as text
            // and escaped when the document is saved.
            if (data.ParameterValue != null)
            {
                foreach (ParameterValueInfo valueInfo in data.ParameterValue)
                {
                    strValue += valueInfo.Value;
                }

                if (strValue.Length > 0)
                    strValue = "<" + strValue + ">";
            }

            FillString(node, HEADER_TAG_NAME, "-" + data.Name + " " + strValue);
            FillStrings(node, DESCRIPTION_TAG_NAME, data.Description);

            XmlNode root = node.SelectSingleNode(ITEMS_TAG_NAME);
            XmlNode prmElem = root.FirstChild;
            root.RemoveAll();

            // Five rows are cloned from the first child of items in a fixed order: required,
            // position, default value, pipeline input, wildcard.
            XmlNode requiredRow = root.AppendChild(prmElem.Clone());
            FillString(requiredRow, FIELDNAME_TAG_NAME, Resources.HELP_PARAMETER_REQUIRED);
            FillString(requiredRow, FIELDINFO_TAG_NAME, data.Required);

            XmlNode positionRow = root.AppendChild(prmElem.Clone());
            FillString(positionRow, FIELDNAME_TAG_NAME, Resources.HELP_PARAMETER_POSITION);
            FillString(positionRow, FIELDINFO_TAG_NAME, data.Position);

            XmlNode defaultValueRow = root.AppendChild(prmElem.Clone());
            FillString(defaultValueRow, FIELDNAME_TAG_NAME, Resources.HELP_PARAMETER_DEFAULT_VALUE);
            // A null or empty default shows the resource text for an empty default instead of a
            // blank cell.
            if (!string.IsNullOrEmpty(data.DefaultValue))
            {
                FillString(defaultValueRow, FIELDINFO_TAG_NAME, data.DefaultValue);
            }
            else
            {
                FillString(defaultValueRow, FIELDINFO_TAG_NAME, Resources.HELP_PARAMETER_DEFAULT_VALUE_EMPTY);
            }

            XmlNode pipelineInputRow = root.AppendChild(prmElem.Clone());
            FillString(pipelineInputRow, FIELDNAME_TAG_NAME, Resources.HELP_PARAMETER_PIPELINE_INPUT);
            FillString(pipelineInputRow, FIELDINFO_TAG_NAME, data.PipelineInput);

            XmlNode wildcardRow = root.AppendChild(prmElem.Clone());
            FillString(wildcardRow, FIELDNAME_TAG_NAME, Resources.HELP_PARAMETER_WILDCARD);
            FillString(wildcardRow, FIELDINFO_TAG_NAME, data.Globbing);
        }

        private void FillCommonParametersInfo()
        {
            XmlNode node = m_root.SelectSingleNode(COMMON_PARAM_TAG_NAME);
            FillString(node, HEADER_TAG_NAME, Resources.HELP_COMMONPARAMETERS_TITLE);
            FillStrings(node, ITEMS_TAG_NAME, new string[] { Resources.HELP_COMMONPARAMETERS_BODY });
        }

        private void FillInputReturnTypeValues(string prefix, string title, IList<InputReturnedTypeInfo> info)
        {
            XmlNode node = m_root.SelectSingleNode(prefix);
            FillString(node, HEADER_TAG_NAME, title);
            // Only the first type entry is written. With an empty list, the type and items
            // elements keep the template's content.
            if (info.Count > 0)
            {
                FillString(node, TYPE_TAG_NAME, info[0].Type.Name);
                FillStrings(node, ITEMS_TAG_NAME, info[0].Description);
            }
        }

        private void FillNotesValues(AlertSetInfo info)
        {
            XmlNode node = m_root.SelectSingleNode(NOTES_TAG_NAME);
            FillString(node, HEADER_TAG_NAME, Resources.HELP_NOTES_TITLE);
            FillStrings(node, ITEMS_TAG_NAME, info.Alert);
        }

        private void FillExamplesInfo(IList<ExampleInfo> data)
        {
            XmlNode node = m_root.SelectSingleNode(EXAMPLES_TAG_NAME);

            // The first child of examples is the pattern for one example. Each clone gets a
            // header, code lines and remark lines, and an empty list leaves examples empty.
            XmlNode itm = node.FirstChild;
            node.RemoveAll();

            foreach (ExampleInfo item in data.Ensure())
            {
                XmlNode n = node.AppendChild(itm.Clone());
                FillString(n, HEADER_TAG_NAME, item.Title);
                FillStrings(n, CODE_TAG_NAME, item.Code);
                FillStrings(n, DESCRIPTION_TAG_NAME, item.Remarks);
            }
        }

        private void FillLinkValues(IList<NavigationLinkInfo> info)
        {
            XmlNode node = m_root.SelectSingleNode(LINKS_TAG_NAME);
            FillString(node, HEADER_TAG_NAME, Resources.HELP_LINKS_TITLE);

            XmlNode linksRoot = node.SelectSingleNode(ITEMS_TAG_NAME);

            XmlNode linkElem = linksRoot.FirstChild;
            linksRoot.RemoveAll();

            foreach (NavigationLinkInfo item in info.Ensure())
            {
                XmlNode nd = linksRoot.AppendChild(linkElem.Clone());

                // Without a URL, the link text goes into the uri element and description keeps the
                // template's text. With a URL, uri holds the URL and description holds the text.
                if (string.IsNullOrEmpty(item.LinkUrl))
                {
                    FillString(nd, URI_TAG_NAME, item.LinkText);
                }
                else
                {
                    FillString(nd, URI_TAG_NAME, item.LinkUrl);
                    FillString(nd, DESCRIPTION_TAG_NAME, item.LinkText);
                }
            }
        }

        private void FillString(string path, string text)
        {
            FillString(m_root, path, text);
        }

        /// <summary>
        /// The path is an XPath relative to root, so a bare tag name finds only a direct child. The
        /// first match's content is replaced by the text.
        /// </summary>
        private void FillString(XmlNode root, string path, string text)
        {
            XmlNode node = root.SelectSingleNode(path);
            node.InnerText = text;
        }

        private void FillStrings(string path, IList<string> lst)
        {
            FillStrings(m_root, path, lst);
        }

        /// <summary>
        /// Rebuilds a list element: its first child is the item pattern, all children are removed,
        /// and one clone per string is appended in list order with that string as its text. An
        /// element can be filled this way only while it still holds a child to copy.
        /// </summary>
        private void FillStrings(XmlNode root, string path, IList<string> lst)
        {
            XmlNode node = root.SelectSingleNode(path);

            XmlNode itm = node.FirstChild;
            node.RemoveAll();

            foreach (string item in lst.Ensure())
            {
                XmlNode n = node.AppendChild(itm.Clone());
                n.InnerText = item;
            }
        }
    }
}
