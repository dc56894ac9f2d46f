/*
 * Lets a settings string such as "path=pstore.img,size=64" be converted into a PStoreConfiguration
 * through a TypeConverter, so the type can be stored as a string setting. The converter splits the
 * string on commas, then splits each part on its first '=', and assigns the known keys. Unknown
 * keys or malformed parts throw FormatException.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;

namespace Google.Hpe.Service.KiwiEmulator;

[TypeConverter(typeof(PStoreConfigurationConverter))]
[SettingsSerializeAs(SettingsSerializeAs.String)]
public class PStoreConfiguration
{
    public string Path { get; set; }

    public int Size { get; set; }
}

public class PStoreConfigurationConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type? sourceType)
    {
        return sourceType == typeof(string);
    }

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object? data)
    {
        if (data is not string configString)
        {
            return base.ConvertFrom(context, culture, data);
        }

        var parts = configString.Split(',');
        var result = new PStoreConfiguration();

        foreach (var part in parts)
        {
            var equalIndex = part.IndexOf('=');
            // Both -1 (no '=') and 0 (empty key) are rejected. An empty input string splits into
            // one empty part, so it throws here too.
            if (equalIndex <= 0)
            {
                throw new FormatException("Unexpected format for pstore configuration: " + part);
            }

            var key = part.Substring(0, equalIndex);
            // Only the first '=' splits, so a value may itself contain '='. A repeated key
            // overwrites the earlier value.
            var value = part.Substring(equalIndex + 1);

            if (key == "path")
            {
                result.Path = value;
            }
            else if (key == "size")
            {
                result.Size = int.Parse(value);
            }
            else
            {
                throw new FormatException("Unexpected key specified: " + part);
            }
        }

        return result;
    }
}
