/*
 * Parses a comma-separated settings string such as "path=out.txt,type=file,num=1" into a
 * SerialSetting through a TypeConverter, so the type can be stored as a string setting. Each part
 * is split on its first '=' and matched case-sensitively against six known keys. Keys absent from
 * the string leave their properties null, or 0 for Num.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;

namespace Google.Hpe.Service.KiwiEmulator;

[TypeConverter(typeof(SerialSettingConverter))]
[SettingsSerializeAs(SettingsSerializeAs.String)]
public class SerialSetting
{
    public string Path { get; set; }
    public string Hardware { get; set; }
    public string Console { get; set; }
    public string Type { get; set; }
    public string EarlyCon { get; set; }
    public int Num { get; set; }
}

public class SerialSettingConverter : TypeConverter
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
        var result = new SerialSetting();

        foreach (var part in parts)
        {
            var equalIndex = part.IndexOf('=');
            // Parts with no '=' or with an empty key throw. So does an empty input string, which
            // splits into one empty part.
            if (equalIndex <= 0)
            {
                throw new FormatException("Unexpected format for serial setting: " + part);
            }

            var key = part.Substring(0, equalIndex);
            var value = part.Substring(equalIndex + 1);

            if (key == "path")
            {
                result.Path = value;
            }
            else if (key == "hardware")
            {
                result.Hardware = value;
            }
            else if (key == "type")
            {
                result.Type = value;
            }
            else if (key == "earlycon")
            {
                result.EarlyCon = value;
            }
            else if (key == "console")
            {
                result.Console = value;
            }
            else if (key == "num")
            {
                // int.Parse throws on a non-numeric or out-of-range num. A repeated key of any
                // kind overwrites the earlier value.
                result.Num = int.Parse(value);
            }
            else
            {
                throw new FormatException("Unexpected key specified: " + part);
            }
        }

        return result;
    }
}
