/*
 * An immutable set of five row-ordering flags, read from the current user's registry. When the key
 * is missing or access is refused, Load returns None, which has every flag off.
 */
using System;
using System.Security;
using Microsoft.Win32;

namespace TortaRia.QdBrowser
{
    public sealed class QdRowOrderOptions
    {
        public static QdRowOrderOptions None { get; } = new QdRowOrderOptions(false, false, false, false, false);

        private const string RegistryPath = @"Software\SelraVex\HS_QD";

        public QdRowOrderOptions(bool byBoxNo, bool byLocation, bool byMaterial, bool byNumber, bool byPosition)
        {
            ByBoxNo = byBoxNo;
            ByLocation = byLocation;
            ByMaterial = byMaterial;
            ByNumber = byNumber;
            ByPosition = byPosition;
        }

        public bool ByBoxNo { get; }
        public bool ByLocation { get; }
        public bool ByMaterial { get; }
        public bool ByNumber { get; }
        public bool ByPosition { get; }
        public bool GroupsRows
        {
            // Rows are grouped only when box number, location or material is selected, and neither
            // position nor number ordering is.
            get { return !ByPosition && !ByNumber && (ByBoxNo || ByLocation || ByMaterial); }
        }

        public static QdRowOrderOptions Load()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    if (key == null)
                    {
                        return None;
                    }
                    return new QdRowOrderOptions(
                        IsOn(key, "A60"),
                        IsOn(key, "A61"),
                        IsOn(key, "A62"),
                        IsOn(key, "A83"),
                        IsOn(key, "A91"));
                }
            }
            catch (SecurityException)
            {
                return None;
            }
            catch (UnauthorizedAccessException)
            {
                return None;
            }
        }

        private static bool IsOn(RegistryKey key, string name)
        {
            // A flag is on only when its value is the string "1". A numeric 1 is not a string, so
            // it reads as off.
            return key.GetValue(name) as string == "1";
        }
    }
}
