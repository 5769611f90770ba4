using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using WDTransport.Functions;

namespace WDTransport.Factories
{
    /// <summary>
    /// Decides whether a path is left out of a backup.
    /// </summary>
    public interface IBlacklist
    {
        bool IsBlacklisted(string path, ItemAttributes attributes);
    }

    /// <summary>
    /// Rules read from an XML file beside the plugin:
    /// &lt;Blacklist&gt;&lt;Rule Pattern="regex" Attributes="Directory" /&gt;&lt;/Blacklist&gt;.
    /// A rule matches a path that its pattern finds (ignoring case) and, where it names
    /// attributes, an item that has all of them.
    /// </summary>
    public class BaseBlacklist : IBlacklist
    {
        protected string _configPath;

        private List<Tuple<Regex, ItemAttributes>> _rules = new List<Tuple<Regex, ItemAttributes>>();

        protected void Init()
        {
            _rules = XDocument.Load(_configPath).Root.Elements("Rule")
                .Select(rule => Tuple.Create(
                    new Regex((string)rule.Attribute("Pattern"), RegexOptions.IgnoreCase),
                    rule.Attribute("Attributes") == null ? ItemAttributes.AttributeNull
                        : (ItemAttributes)Enum.Parse(typeof(ItemAttributes), (string)rule.Attribute("Attributes"))))
                .ToList();
        }

        public virtual bool IsBlacklisted(string path, ItemAttributes attributes)
        {
            return _rules.Any(rule => rule.Item1.IsMatch(path) && (attributes & rule.Item2) == rule.Item2);
        }
    }
}
