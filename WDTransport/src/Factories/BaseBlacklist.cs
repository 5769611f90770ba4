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
    /// &lt;Blacklist&gt;&lt;Rule Pattern="regex" /&gt;&lt;/Blacklist&gt;. A path is blacklisted when
    /// the pattern of a rule finds a match in it, case ignored.
    /// </summary>
    public class BaseBlacklist : IBlacklist
    {
        protected string _configPath;

        private List<Regex> _rules = new List<Regex>();

        protected void Init()
        {
            _rules = XDocument.Load(_configPath).Root.Elements("Rule")
                .Select(rule => new Regex((string)rule.Attribute("Pattern"), RegexOptions.IgnoreCase))
                .ToList();
        }

        public virtual bool IsBlacklisted(string path, ItemAttributes attributes)
        {
            return _rules.Any(rule => rule.IsMatch(path));
        }
    }
}
