// Stand-in for the game's config side: value parsing, logging, mod loading types, and the XML
// patch methods that a mod's config patches run through.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using System.Xml.XPath;

public static class StringParsers
{
    public static bool ParseBool(string _input) => bool.Parse(_input.Trim());
    public static float ParseFloat(string _input) => float.Parse(_input, CultureInfo.InvariantCulture);
    public static int ParseSInt32(string _input) => int.Parse(_input, CultureInfo.InvariantCulture);
}

public static class Log
{
    public static void Out(string _text)
    {
        Console.WriteLine(_text);
    }
}

public class Mod
{
    public string Name;
}

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public static class XElementExtensions
{
    public static bool HasAttribute(this XElement _element, string _name) => _element.Attribute(_name) != null;
    public static string GetAttribute(this XElement _element, string _name) => _element.Attribute(_name)?.Value;
}

public class XmlFile
{
    public readonly XDocument XmlDoc;

    public XmlFile(XDocument _document)
    {
        XmlDoc = _document;
    }

    public bool GetXpathResults(string _xpath, out List<XObject> _matchList)
    {
        _matchList = (XmlDoc.XPathEvaluate(_xpath) as IEnumerable)?.OfType<XObject>().ToList() ?? new List<XObject>();
        return _matchList.Count > 0;
    }
}

/// <summary>
/// The patch methods are never inlined, so a patch on them reaches every caller.
/// </summary>
public static class XmlPatchMethods
{
    /// <summary>
    /// Writes the patch element's text into each matched attribute.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int SetByXPath(XmlFile _targetFile, string _xpath, XElement _patchSourceElement, XmlFile _patchFile, Mod _patchingMod)
    {
        _targetFile.GetXpathResults(_xpath, out List<XObject> matches);
        List<XAttribute> attributes = matches.OfType<XAttribute>().ToList();
        attributes.ForEach(attribute => attribute.Value = _patchSourceElement.Value);
        return attributes.Count;
    }

    /// <summary>
    /// Writes the patch element's text into the attribute named by its "name" on each matched
    /// element.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int SetAttributeByXPath(XmlFile _targetFile, string _xpath, XElement _patchSourceElement, XmlFile _patchFile, Mod _patchingMod)
    {
        _targetFile.GetXpathResults(_xpath, out List<XObject> matches);
        List<XElement> elements = matches.OfType<XElement>().ToList();
        elements.ForEach(element => element.SetAttributeValue(_patchSourceElement.GetAttribute("name"), _patchSourceElement.Value));
        return elements.Count;
    }
}
