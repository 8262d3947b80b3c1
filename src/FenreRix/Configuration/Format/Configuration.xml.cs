/*
 * Declares the object shape that XmlSerializer maps to and from a formatting Configuration
 * document. Selection sets name groups of type names, controls define reusable custom layouts, and
 * view definitions pick types plus one display control. Element names come from the attributes, or
 * from the property names where no attribute is given. The untyped ArrayList properties hold the
 * item types named in their XmlArrayItem attributes, so code reading them must cast each entry.
 */
using System;
using System.Collections;
using System.Xml;
using FenreRix;
using FenreRix.Engine.Shared;
using FenreRix.Configuration.XML;

namespace FenreRix.Configuration.Format
{
  #region XML schema implementation
  
  /// <summary>
  /// Root type; the document element must be named Configuration.
  /// </summary>
  [Serializable()]
  [System.Xml.Serialization.XmlRoot("Configuration")]
  public class XMLFmtConfiguration
  {
    /// <summary>
    /// Each SelectionSet pairs a Name with the list of type names it groups.
    /// </summary>
    [System.Xml.Serialization.XmlArray("SelectionSets")]
    [System.Xml.Serialization.XmlArrayItem("SelectionSet", typeof(XMLSelectionSet))]
    public ArrayList SelectionSets {get; set;}
    /// <summary>
    /// Named custom controls, each wrapping an XMLCustomControl.
    /// </summary>
    [System.Xml.Serialization.XmlArray("Controls")]
    [System.Xml.Serialization.XmlArrayItem("Control", typeof(XMLControl))]
    public ArrayList Controls {get; set;}
    [System.Xml.Serialization.XmlArray("ViewDefinitions")]
    [System.Xml.Serialization.XmlArrayItem("View", typeof(XMLView))]
    public ArrayList ViewDefinitions {get; set;}
  }

  /// <summary>
  /// TypeNames holds plain strings read from TypeName elements.
  /// </summary>
  [Serializable()]
  public class XMLSelectionSet
  {
    [System.Xml.Serialization.XmlElement("Name")]
    public string Name {get; set;}
    [System.Xml.Serialization.XmlArray("TypeNames")]
    [System.Xml.Serialization.XmlArrayItem("TypeName")]
    public ArrayList TypeNames {get; set;}
  }

  [Serializable()]
  public class XMLControl
  {
    [System.Xml.Serialization.XmlElement("Name")]
    public string Name {get; set;}
    [System.Xml.Serialization.XmlElement("CustomControl")]
    public XMLCustomControl CustomControl {get; set;}
  }

  /// <summary>
  /// Holds the CustomEntry list; it is used both inside named controls and directly as a view's
  /// control.
  /// </summary>
  [Serializable()]
  public class XMLCustomControl
  {
    [System.Xml.Serialization.XmlArray("CustomEntries")]
    [System.Xml.Serialization.XmlArrayItem("CustomEntry", typeof(XMLCustomEntry))]
    public ArrayList CustomEntries {get; set;}
  }

  [Serializable()]
  public class XMLCustomEntry
  {
    [System.Xml.Serialization.XmlElement("EntrySelectedBy")]
    public XMLEntrySelectedBy EntrySelectedBy {get; set;}
    [System.Xml.Serialization.XmlElement("CustomItem")]
    public XMLCustomItem CustomItem {get; set;}
  }

  /// <summary>
  /// Any mix of the four members may be present, and absent elements leave them null. NewLine is
  /// kept as the element's text.
  /// </summary>
  [Serializable()]
  public class XMLCustomItem
  {
    public XMLText Text {get; set;}
    public XMLExpressionBinding ExpressionBinding {get; set;}
    public string NewLine {get; set;}
    public XMLFrame Frame {get; set;}
  }

  /// <summary>
  /// Frame and XMLCustomItem reference each other, so custom items can nest frames to any depth. A
  /// missing LeftIndent element leaves 0.
  /// </summary>
  [Serializable()]
  public class XMLFrame
  {
    public int LeftIndent {get; set;}
    public XMLCustomItem CustomItem {get; set;}
  }

  [Serializable()]
  public class XMLExpressionBinding
  {
    public string ScriptBlock {get; set;}
  }

  /// <summary>
  /// Name and the other unattributed properties map to elements of the same name.
  /// </summary>
  [Serializable()]
  public class XMLView
  {
    public string Name {get; set;}
    /// <summary>
    /// Holds the TypeName and SelectionSetName entries that choose which types this view applies
    /// to.
    /// </summary>
    [System.Xml.Serialization.XmlArray("ViewSelectedBy")]
    [System.Xml.Serialization.XmlArrayItem("TypeName", typeof(string))]
    [System.Xml.Serialization.XmlArrayItem("SelectionSetName")]
    public ArrayList ViewSelectedBy {get; set;}
    [System.Xml.Serialization.XmlElement("GroupBy")]
    public XMLGroupBy GroupBy {get; set;}
    /// <summary>
    /// The element name decides which of the four control types is created, so callers test Control
    /// with is or as.
    /// </summary>
    [System.Xml.Serialization.XmlElement("CustomControl", typeof(XMLCustomControl))]
    [System.Xml.Serialization.XmlElement("TableControl", typeof(XMLTableControl))]
    [System.Xml.Serialization.XmlElement("ListControl", typeof(XMLListControl))]
    [System.Xml.Serialization.XmlElement("WideControl", typeof(XMLWideControl))]
    public object Control {get; set;}
  }

  /// <summary>
  /// Names a property or a named custom control to group by; both are kept as strings.
  /// </summary>
  [Serializable()]
  public class XMLGroupBy
  {
    public string PropertyName {get; set;}
    public string CustomControlName {get; set;}
  }

  /// <summary>
  /// Headers and row entries are read as two separate lists.
  /// </summary>
  [Serializable()]
  public class XMLTableControl
  {
    [System.Xml.Serialization.XmlArray("TableHeaders")]
    [System.Xml.Serialization.XmlArrayItem("TableColumnHeader", typeof(XMLTableColumnHeader))]
    public ArrayList TableHeaders {get; set;}
    [System.Xml.Serialization.XmlArray("TableRowEntries")]
    [System.Xml.Serialization.XmlArrayItem("TableRowEntry", typeof(XMLTableRowEntry))]
    public ArrayList TableRowEntries {get; set;}
  }

  [Serializable()]
  public class XMLTableColumnHeader
  {
    public string Label {get; set;}
    /// <summary>
    /// Width is read as an int: a missing element leaves 0, and non-numeric text makes
    /// deserialization fail. Alignment stays raw text.
    /// </summary>
    public int Width {get; set;}
    public string Alignment {get; set;}
  }

  [Serializable()]
  public class XMLTableRowEntry
  {
    [System.Xml.Serialization.XmlArray("TableColumnItems")]
    [System.Xml.Serialization.XmlArrayItem("TableColumnItem", typeof(XMLTableColumnItem))]
    public ArrayList TableColumnItems {get; set;}
  }

  [Serializable()]
  public class XMLTableColumnItem
  {
    /// <summary>
    /// PropertyName, ScriptBlock and FormatString are stored as raw strings, and nothing here
    /// checks which of them are set.
    /// </summary>
    public string PropertyName {get; set;}
    public string ScriptBlock {get; set;}
    public string FormatString {get; set;}
  }

  [Serializable()]
  public class XMLListControl
  {
    [System.Xml.Serialization.XmlArray("ListEntries")]
    [System.Xml.Serialization.XmlArrayItem("ListEntry", typeof(XMLListEntry))]
    public ArrayList ListEntries {get; set;}
  }

  /// <summary>
  /// EntrySelectedBy may be absent, which leaves it null.
  /// </summary>
  [Serializable()]
  public class XMLListEntry
  {
    [System.Xml.Serialization.XmlElement("EntrySelectedBy")]
    public XMLEntrySelectedBy EntrySelectedBy {get; set;}
    [System.Xml.Serialization.XmlArray("ListItems")]
    [System.Xml.Serialization.XmlArrayItem("ListItem", typeof(XMLListItem))]
    public ArrayList ListItems {get; set;}
  }

  [Serializable()]
  public class XMLListItem
  {
    public string PropertyName {get; set;}
  }

  [Serializable()]
  public class XMLWideControl
  {
    [System.Xml.Serialization.XmlArray("WideEntries")]
    [System.Xml.Serialization.XmlArrayItem("WideEntry", typeof(XMLWideEntry))]
    public ArrayList WideEntries {get; set;}
  }

  /// <summary>
  /// These properties have no attributes, so their element names are EntrySelectedBy and WideItem.
  /// </summary>
  [Serializable()]
  public class XMLWideEntry
  {
    public XMLEntrySelectedBy EntrySelectedBy {get; set;}
    public XMLWideItem WideItem {get; set;}
  }

  [Serializable()]
  public class XMLWideItem
  {
    public string PropertyName {get; set;}
    public string ScriptBlock {get; set;}
    public string FormatString {get; set;}
  }

  /// <summary>
  /// The selection is a single object read from either a TypeName or a SelectionSetName element.
  /// </summary>
  [Serializable()]
  public class XMLEntrySelectedBy
  {
    [System.Xml.Serialization.XmlElement("TypeName", typeof(string))]
    [System.Xml.Serialization.XmlElement("SelectionSetName")]
    public object SelectedBy {get; set;}
  }

  /// <summary>
  /// Maps three attributes, not child elements, each kept as a string.
  /// </summary>
  [Serializable()]
  public class XMLText
  {
    [System.Xml.Serialization.XmlAttribute("AssemblyName")]
    public string AssemblyName {get; set;}
    [System.Xml.Serialization.XmlAttribute("BaseName")]
    public string BaseName {get; set;}
    [System.Xml.Serialization.XmlAttribute("ResourceId")]
    public string ResourceId {get; set;}
  }

  #endregion
}
