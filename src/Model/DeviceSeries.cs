/*
 * Holds a device series with its components and utilities; CleanName gives a display form of Name,
 * which Equals also compares.
 */
using System;
using System.Collections.Generic;

namespace WebInstaller.Model
{
    public class DeviceSeries
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public IList<Component> Components { get; set; }

        public IList<Utility> Utilities { get; set; }

        public string CleanName
        {
            get
            {
                // Null or empty names give an empty string; otherwise "_" becomes a space and "-"
                // a dot, e.g. "AB_1-2" becomes "AB 1.2".
                if (String.IsNullOrEmpty(Name))
                {
                    return "";
                }
                return Name.Replace("_", " ").Replace("-", ".");
            }
        }

        public bool Equals(DeviceSeries other)
        {
            if (other == null)
            {
                return false;
            }
            return Name.Equals(other.Name) && CleanName.Equals(other.CleanName);
        }
    }
}
