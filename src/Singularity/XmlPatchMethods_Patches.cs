/*
 * Lets SetByXPath and SetAttributeByXPath patch elements that carry a singularity_op attribute,
 * such as multiplyfloat(1.5), compute values from the existing ones. Each Harmony prefix parses
 * the operation before the game method runs, applies it to every matched value, and hands the new
 * and original values to its postfix through __state. The postfix then writes those values over
 * whatever the method set. It marks the element with a comment naming the mod, or restores the
 * original value where nothing changed. Without a usable operation or match the prefix returns
 * null, and the method's own result stands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using HarmonyLib;
using UnityEngine;

namespace Singularity
{
    [HarmonyPatch(typeof(XmlPatchMethods))]
    public abstract class XmlPatchMethods_Patches
    {
        /// <summary>
        /// Accepts a name followed by one parenthesised argument with no closing bracket inside,
        /// e.g. " clampInt( 0, 100 ) " yields "clampInt" and "0, 100" before trimming.
        /// </summary>
        private static readonly Regex OperationRegex = new Regex(@"^\s*([^(]+)\(([^)]*)\)\s*$", RegexOptions.Compiled);

        private const string SingularityOpAttribute = "singularity_op";
        /// <summary>
        /// Marker comments begin with this prefix so they can be found again.
        /// RemoveAttributeComment deletes only the first match, whichever attribute it names.
        /// </summary>
        private const string AttributeCommentPrefix = "Attribute \"";

        /// <summary>
        /// Passed from prefix to postfix via Harmony's __state. AttributeName is null for
        /// SetByXPath.
        /// </summary>
        public sealed class PatchState
        {
            public string AttributeName { get; set; }
            public List<PatchResult> Results { get; set; }
        }

        /// <summary>
        /// A null NewValue means the operation left the text unchanged. OriginalValue is the text
        /// read before the game method ran.
        /// </summary>
        public sealed class PatchResult
        {
            public XObject Target { get; }
            public string NewValue { get; }
            public string OriginalValue { get; }

            public PatchResult(XObject target, string newValue, string originalValue)
            {
                Target = target;
                NewValue = newValue;
                OriginalValue = originalValue;
            }
        }

        private static void RemoveAttributeComment(XElement parent)
        {
            if (parent == null)
            {
                return;
            }

            var existingComment = parent.Nodes().OfType<XComment>()
                .FirstOrDefault(c => c.Value.StartsWith(AttributeCommentPrefix));

            existingComment?.Remove();
        }

        private static void WriteAttributeComment(XElement parent, string attributeName, string commentSuffix, Mod patchingMod)
        {
            if (parent == null || patchingMod == null)
            {
                return;
            }

            // Keeps one marker per element, always as its first child node.
            RemoveAttributeComment(parent);

            parent.AddFirst(new XComment(
                AttributeCommentPrefix + attributeName + "\" " + commentSuffix + ": \"" + patchingMod.Name + "\""));
        }

        [HarmonyPrefix]
        [HarmonyPatch("SetByXPath")]
        public static void Prefix_SetByXPath(
            XmlFile _targetFile,
            string _xpath,
            XElement _patchSourceElement,
            XmlFile _patchFile,
            Mod _patchingMod,
            out PatchState __state)
        {
            // With no attribute name, only XPath matches that are attributes produce results,
            // which is why the postfix can cast each target to XAttribute.
            __state = BuildPatchState(_targetFile, _xpath, _patchSourceElement, _ => null);
        }

        [HarmonyPostfix]
        [HarmonyPatch("SetByXPath")]
        public static void Postfix_SetByXPath(
            XmlFile _targetFile,
            string _xpath,
            XElement _patchSourceElement,
            XmlFile _patchFile,
            Mod _patchingMod,
            PatchState __state)
        {
            if (__state?.Results == null)
            {
                return;
            }

            foreach (var result in __state.Results)
            {
                var attr = (XAttribute)result.Target;

                if (result.NewValue != null)
                {
                    attr.Value = result.NewValue;
                    WriteAttributeComment(attr.Parent, attr.Name.ToString(), "replaced by", _patchingMod);
                }
                else
                {
                    // An unchanged value is put back, undoing what the game method wrote.
                    attr.Value = result.OriginalValue;
                    if (_patchingMod != null)
                    {
                        RemoveAttributeComment(attr.Parent);
                    }
                }
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch("SetAttributeByXPath")]
        public static void Prefix_SetAttributeByXPath(
            XmlFile _targetFile,
            string _xpath,
            XElement _patchSourceElement,
            XmlFile _patchFile,
            Mod _patchingMod,
            out PatchState __state)
        {
            // The attribute to modify is named by the patch element's own name attribute. Only
            // matched elements that already carry it produce results.
            __state = BuildPatchState(_targetFile, _xpath, _patchSourceElement,
                elem => elem.GetAttribute("name"));
        }

        [HarmonyPostfix]
        [HarmonyPatch("SetAttributeByXPath")]
        public static void Postfix_SetAttributeByXPath(
            XmlFile _targetFile,
            string _xpath,
            XElement _patchSourceElement,
            XmlFile _patchFile,
            Mod _patchingMod,
            PatchState __state)
        {
            var attributeName = __state?.AttributeName;
            if (string.IsNullOrEmpty(attributeName) || __state?.Results == null)
            {
                return;
            }

            foreach (var result in __state.Results)
            {
                var element = (XElement)result.Target;

                if (result.NewValue != null)
                {
                    element.SetAttributeValue(attributeName, result.NewValue);
                    WriteAttributeComment(element, attributeName, "added/overwritten by", _patchingMod);
                }
                else
                {
                    element.SetAttributeValue(attributeName, result.OriginalValue);
                    if (_patchingMod != null)
                    {
                        RemoveAttributeComment(element);
                    }
                }
            }
        }

        private static PatchState BuildPatchState(
            XmlFile targetFile,
            string xpath,
            XElement patchSourceElement,
            Func<XElement, string> attributeNameGetter)
        {
            // Patch elements without the marker skip the parsing and the XPath query entirely.
            if (!patchSourceElement.HasAttribute(SingularityOpAttribute))
            {
                return null;
            }

            // Any exception from parsing or the XPath query is logged as a warning and yields
            // null, so the method's unmodified result stands.
            try
            {
                if (!TryParseOperationAttribute(patchSourceElement.GetAttribute(SingularityOpAttribute), out var op, out var param))
                {
                    return null;
                }

                var operation = PatchOperation.TryParse(op, param);
                if (operation == null)
                {
                    return null;
                }

                if (!targetFile.GetXpathResults(xpath, out var matches))
                {
                    return null;
                }

                var attributeName = attributeNameGetter(patchSourceElement);
                var results = BuildResults(matches, operation, attributeName);

                // An empty result list also yields null, so the postfix does nothing.
                return results.Count > 0
                    ? new PatchState { AttributeName = attributeName, Results = results }
                    : null;
            }
            catch (Exception e)
            {
                Debug.LogWarning(e);
                return null;
            }
        }

        private static bool TryParseOperationAttribute(string attr, out string op, out string param)
        {
            var match = OperationRegex.Match(attr);
            if (!match.Success)
            {
                op = param = string.Empty;
                return false;
            }

            // Lowercasing makes operation names case-insensitive.
            op = match.Groups[1].Value.Trim().ToLowerInvariant();
            param = match.Groups[2].Value.Trim();
            return true;
        }

        private static List<PatchResult> BuildResults(List<XObject> matches, PatchOperation operation, string attributeName)
        {
            var results = new List<PatchResult>(matches.Count);

            foreach (var match in matches)
            {
                if (TryGetTargetValue(match, attributeName, out var target, out var valueString))
                {
                    var newValue = operation.ApplyToValue(valueString);
                    // Storing null when the text comes back identical tells the postfix to restore
                    // it. For example, addint(0) on "5" gives "5".
                    results.Add(new PatchResult(target, newValue == valueString ? null : newValue, valueString));
                }
            }

            return results;
        }

        private static bool TryGetTargetValue(XObject match, string attributeName, out XObject target, out string valueString)
        {
            if (match is XAttribute xAttr)
            {
                target = xAttr;
                valueString = xAttr.Value;
                return true;
            }

            // An element missing the named attribute is skipped rather than given one.
            if (match is XElement xElem && !string.IsNullOrEmpty(attributeName))
            {
                var attrValue = xElem.GetAttribute(attributeName);
                if (attrValue != null)
                {
                    target = xElem;
                    valueString = attrValue;
                    return true;
                }
            }

            target = null;
            valueString = null;
            return false;
        }

        /// <summary>
        /// Wraps one arithmetic step and the formatter for its result. The "int" variants round,
        /// the "float" variants keep fractions.
        /// </summary>
        private sealed class PatchOperation
        {
            private readonly Func<float, float> _operation;
            private readonly Func<float, string> _formatResult;

            private PatchOperation(Func<float, float> operation, Func<float, string> formatResult)
            {
                _operation = operation;
                _formatResult = formatResult;
            }

            public static PatchOperation TryParse(string op, string param)
            {
                switch (op)
                {
                    // A case matches only if its parameter parses. A known name with a bad
                    // parameter, such as addint(x), falls through to default and returns null.
                    case "addint" when TryParseSingleValue(param, out var v):
                        // The int variants compute in float and round the result, so divideint(3)
                        // on "10" gives 3.333 and then "3".
                        return new PatchOperation(x => x + v, FormatRounded);
                    case "addfloat" when TryParseSingleValue(param, out var v):
                        return new PatchOperation(x => x + v, FormatFloat);
                    case "subtractint" when TryParseSingleValue(param, out var v):
                        return new PatchOperation(x => x - v, FormatRounded);
                    case "subtractfloat" when TryParseSingleValue(param, out var v):
                        return new PatchOperation(x => x - v, FormatFloat);
                    case "multiplyint" when TryParseSingleValue(param, out var v):
                        return new PatchOperation(x => x * v, FormatRounded);
                    case "multiplyfloat" when TryParseSingleValue(param, out var v):
                        return new PatchOperation(x => x * v, FormatFloat);
                    case "divideint" when TryParseSingleValue(param, out var v):
                        return new PatchOperation(x => x / v, FormatRounded);
                    case "dividefloat" when TryParseSingleValue(param, out var v):
                        return new PatchOperation(x => x / v, FormatFloat);
                    case "exponentiateint" when TryParseSingleValue(param, out var v):
                        return new PatchOperation(x => Mathf.Pow(x, v), FormatRounded);
                    case "exponentiatefloat" when TryParseSingleValue(param, out var v):
                        return new PatchOperation(x => Mathf.Pow(x, v), FormatFloat);
                    case "clampint" when TryParseMinMax(param, out var min, out var max):
                        return new PatchOperation(x => Mathf.Clamp(x, min, max), FormatRounded);
                    case "clampfloat" when TryParseMinMax(param, out var min, out var max):
                        return new PatchOperation(x => Mathf.Clamp(x, min, max), FormatFloat);
                    default:
                        return null;
                }
            }

            /// <summary>
            /// AllowThousands lets a single-value parameter such as addint(1,000) parse as 1000.
            /// List items and clamp bounds are split on commas first, so they never contain one.
            /// </summary>
            private static bool TryParseSingleValue(string param, out float value) =>
                float.TryParse(param, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);

            private static bool TryParseMinMax(string param, out float min, out float max)
            {
                min = max = 0;
                // Needs exactly two comma-separated numbers, e.g. clampint(0,100).
                var parts = param.Split(',');
                return parts.Length == 2 &&
                       TryParseSingleValue(parts[0].Trim(), out min) &&
                       TryParseSingleValue(parts[1].Trim(), out max);
            }

            private static string FormatRounded(float value) => Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
            /// <summary>
            /// Unrounded invariant text, so multiplyfloat(0.5) on "3" gives "1.5".
            /// </summary>
            private static string FormatFloat(float value) => value.ToString(CultureInfo.InvariantCulture);

            public string ApplyToValue(string input)
            {
                // Each comma-separated item is transformed on its own, and blank or non-numeric
                // items are kept. addint(1) on "1, 2, abc" gives "2,3,abc", with the spaces
                // dropped.
                var parts = input.Split(',');
                var results = new List<string>(parts.Length);
                var changed = false;

                foreach (var part in parts)
                {
                    var trimmed = part.Trim();
                    if (string.IsNullOrEmpty(trimmed))
                    {
                        results.Add(trimmed);
                        continue;
                    }

                    if (TryParseSingleValue(trimmed, out var num))
                    {
                        var result = _operation(num);
                        results.Add(_formatResult(result));
                        changed = true;
                    }
                    else
                    {
                        results.Add(trimmed);
                    }
                }

                // When nothing parsed, the input itself is returned, so BuildResults sees no
                // change.
                return changed ? string.Join(",", results) : input;
            }
        }
    }
}
