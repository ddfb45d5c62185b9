// Stands in for Unity's UI Toolkit assets (UnityEngine.UIElements): VisualTreeAsset, read from its .uxml file
// and cloned into elements; StyleSheet (.uss) and ThemeStyleSheet (.tss), which keep their text (no style
// rules are applied, since nothing is drawn).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject
    {
        internal string text { get; set; } = string.Empty;

        internal static T Load<T>(string path) where T : StyleSheet, new()
        {
            var sheet = new T();
            sheet.name = Path.GetFileNameWithoutExtension(path);
            sheet.text = File.ReadAllText(path);
            return sheet;
        }
    }

    public class ThemeStyleSheet : StyleSheet
    {
    }

    public class VisualTreeAsset : ScriptableObject
    {
        private XElement _document;
        private string _path;

        // Reads a .uxml file. Elements it names are made when the asset is cloned.
        internal static VisualTreeAsset Load(string path)
        {
            XDocument xml = XDocument.Load(path);
            if (xml.Root == null || xml.Root.Name.LocalName != "UXML")
            {
                throw new InvalidDataException("'" + path + "' is not a UXML document.");
            }
            return new VisualTreeAsset
            {
                name = Path.GetFileNameWithoutExtension(path),
                _document = xml.Root,
                _path = Path.GetFullPath(path)
            };
        }

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer(name);
            CloneTree(container);
            return container;
        }

        public TemplateContainer CloneTree()
        {
            return Instantiate();
        }

        // Makes the elements of the tree and adds them, in order, to target.
        public void CloneTree(VisualElement target)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }
            if (_document == null)
            {
                return;
            }
            var templates = new Dictionary<string, VisualTreeAsset>(StringComparer.Ordinal);
            foreach (XElement node in _document.Elements())
            {
                string kind = node.Name.LocalName;
                if (kind == "Template")
                {
                    string alias = (string)node.Attribute("name");
                    string src = (string)node.Attribute("src") ?? (string)node.Attribute("path");
                    if (!string.IsNullOrEmpty(alias) && !string.IsNullOrEmpty(src))
                    {
                        templates[alias] = Load(ResolveTemplatePath(src));
                    }
                    continue;
                }
                if (kind == "Style")
                {
                    // Style elements are skipped, so no style sheet reaches the target, unlike
                    // Unity, which adds each referenced sheet to the style sheets of the element
                    // it clones into.
                    continue;
                }
                target.Add(Create(node, templates));
            }
        }

        private VisualElement Create(XElement node, Dictionary<string, VisualTreeAsset> templates)
        {
            string kind = node.Name.LocalName;
            VisualElement element;
            if (kind == "Instance")
            {
                string alias = (string)node.Attribute("template");
                if (alias == null || !templates.TryGetValue(alias, out VisualTreeAsset template))
                {
                    throw new InvalidDataException("UXML '" + name + "' uses an undeclared template '" + alias + "'.");
                }
                element = template.Instantiate();
            }
            else
            {
                element = CreateElement(kind);
            }
            ApplyAttributes(element, node);
            foreach (XElement child in node.Elements())
            {
                // AttributeOverrides are dropped, so an Instance keeps its template's own
                // attribute values, unlike Unity, which applies the overrides to the matching
                // elements inside the instance.
                if (child.Name.LocalName == "Style" || child.Name.LocalName == "AttributeOverrides")
                {
                    continue;
                }
                element.Add(Create(child, templates));
            }
            return element;
        }

        private VisualElement CreateElement(string kind)
        {
            switch (kind)
            {
                case "VisualElement":
                    return new VisualElement();
                case "Label":
                    return new Label();
                case "Button":
                    return new Button();
                case "Image":
                    return new Image();
                case "TextField":
                    return new TextField();
                case "ListView":
                    return new ListView();
                case "ScrollView":
                    return new ScrollView();
                case "TemplateContainer":
                    return new TemplateContainer();
                default:
                    throw new InvalidDataException("UXML '" + name + "' names an element the stand-in does not make: " + kind + ".");
            }
        }

        private static void ApplyAttributes(VisualElement element, XElement node)
        {
            foreach (XAttribute attribute in node.Attributes())
            {
                string value = attribute.Value;
                switch (attribute.Name.LocalName)
                {
                    case "name":
                        element.name = value;
                        break;
                    case "class":
                        foreach (string cls in value.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            element.AddToClassList(cls);
                        }
                        break;
                    case "style":
                        element.inlineStyle.Parse(value);
                        break;
                    case "text":
                        if (element is TextElement textElement)
                        {
                            textElement.text = value;
                        }
                        break;
                    case "value":
                        if (element is TextField field)
                        {
                            field.SetValueWithoutNotify(value);
                        }
                        break;
                    case "label":
                        if (element is TextField labelled)
                        {
                            labelled.label = value;
                        }
                        break;
                    case "picking-mode":
                        element.pickingMode = string.Equals(value, "Ignore", StringComparison.OrdinalIgnoreCase) ? PickingMode.Ignore : PickingMode.Position;
                        break;
                    case "focusable":
                        element.focusable = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "tabindex":
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int tabIndex))
                        {
                            element.tabIndex = tabIndex;
                        }
                        break;
                    case "tooltip":
                        element.tooltip = value;
                        break;
                    case "fixed-item-height":
                        if (element is ListView list && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float height))
                        {
                            list.fixedItemHeight = height;
                        }
                        break;
                }
            }
        }

        // A template's src is relative to this file, or a project path whose part after "Resources/" lies in
        // the same Resources folder as this file.
        private string ResolveTemplatePath(string src)
        {
            int query = src.IndexOf('?');
            if (query >= 0)
            {
                src = src.Substring(0, query);
            }
            string directory = Path.GetDirectoryName(_path) ?? string.Empty;
            string relative = Path.GetFullPath(Path.Combine(directory, src));
            if (File.Exists(relative))
            {
                return relative;
            }
            const string marker = "Resources/";
            int inSource = src.LastIndexOf(marker, StringComparison.Ordinal);
            string normalizedPath = _path.Replace('\\', '/');
            int inOwn = normalizedPath.LastIndexOf("/" + marker, StringComparison.Ordinal);
            if (inSource >= 0 && inOwn >= 0)
            {
                string candidate = normalizedPath.Substring(0, inOwn + 1 + marker.Length) + src.Substring(inSource + marker.Length);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            throw new FileNotFoundException("UXML template '" + src + "' of '" + name + "' was not found.", relative);
        }
    }
}
