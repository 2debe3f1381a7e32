using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json.Serialization;
using Il2CppInterop.Runtime;

namespace CustomBuildings.Shared;

/// <summary>
/// Editor convenience for <see cref="PierDef"/> fields that name something in the game: a text
/// box with suggestions (<see cref="Choices"/>) that still accepts any other name.
/// <para>
/// A suggestion may carry a note after two spaces and an opening parenthesis; that note is cut
/// off again when the value is read back. An empty value reads as null.
/// </para>
/// </summary>
public class StairsSourceConverter : StringConverter
{
    /// <summary>The suggested values.</summary>
    public static List<string> Choices { get; } = new();

    /// <summary>
    /// Reports that suggestions exist, so the property grid shows a drop-down for this field.
    /// </summary>
    public override bool GetStandardValuesSupported(ITypeDescriptorContext? context) => true;

    /// <summary>
    /// Not exclusive: the drop-down only suggests, and any other typed name is still accepted.
    /// </summary>
    public override bool GetStandardValuesExclusive(ITypeDescriptorContext? context) => false;

    public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? context) =>
        new StandardValuesCollection(Choices);

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
    {
        if (value is string text)
        {
            // Ordinal search for the two-space note marker; text before it is the value. For
            // example "Foo  (bar)" reads back as "Foo".
            var noteStart = text.IndexOf("  (", StringComparison.Ordinal);
            text = (noteStart >= 0 ? text[..noteStart] : text).Trim();
            // An empty or all-blank value becomes null rather than an empty name.
            return text.Length != 0 ? text : null;
        }
        // Anything other than a string goes to the standard conversion.
        return base.ConvertFrom(context, culture, value);
    }
}

/// <summary>
/// Stored by name in JSON, so renaming a member breaks existing files.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CitySide
{
    North,
    South,
    West,
    East,
}

/// <summary>How the pier's stairs get past the game's own railing on the wall.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum WallRailingGap
{
    /// <summary>Cut a piece out of the game's railing on the wall where the stairs start.</summary>
    Cut,
    /// <summary>Leave the railing; a few steps up and over it. Also used by itself when the
    /// game's railing can't be cut.</summary>
    StepsOver,
}
