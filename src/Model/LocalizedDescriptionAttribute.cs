/*
 * Supplies a Description that is looked up in a resource file on every read, so it follows the
 * current UI culture and is never fixed at compile time.
 */
using System;
using System.ComponentModel;
using System.Resources;

namespace WebInstaller.Model
{
    public class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        ResourceManager _resourceManager;
        string _resourceKey;

        public LocalizedDescriptionAttribute(string resourceKey, Type resourceType)
        {
            _resourceManager = new ResourceManager(resourceType);
            _resourceKey = resourceKey;
        }

        public override string Description
        {
            get
            {
                string description = _resourceManager.GetString(_resourceKey);
                // A missing or blank resource gives the key in double brackets, e.g. "[[KEY]]", so
                // untranslated entries stay visible.
                return string.IsNullOrWhiteSpace(description) ? string.Format("[[{0}]]", _resourceKey) : description;
            }
        }
    }
}
