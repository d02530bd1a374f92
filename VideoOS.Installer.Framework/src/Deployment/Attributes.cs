namespace VideoOS.Installer.Framework.Deployment;

/// <summary>
///     Any property with this attribute will be deployed encrypted.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class EncryptedOptionAttribute : Attribute
{
    public EncryptedOptionInfo Info { get; private set; }

    public EncryptedOptionAttribute(EncryptedOptionInfo info)
    {
        Info = info;
    }
}

/// <summary>
/// Allows to define the list of unique values that are allowed in a property setting.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class EnumAllowedValuesAttribute : Attribute
{
    public Type EnumType { get; }

    public object[] AllowedValues { get; private set; }

    public EnumAllowedValuesAttribute(Type enumType, params object[] allowedValues)
    {
        // Only enum types are accepted, because allowed values are checked against the enum's
        // defined members.
        if (!enumType.IsEnum)
        {
            throw new ArgumentException("Type must be an enum");
        }

        if (allowedValues == null || allowedValues.Length == 0)
        {
            // When no values are given, every member of the enum is allowed.
            allowedValues = Enum.GetValues(enumType).Cast<object>().ToArray();
        }
        else
        {
            // validate the allowed values
            if (!allowedValues.All(v => Enum.IsDefined(enumType, v)))
            {
                throw new ArgumentException("One or more values are not defined in the enum");
            }
        }

        EnumType = enumType;
        AllowedValues = allowedValues;
    }

    public bool IsValid(object value)
    {
        // Contains compares boxed values, so a value must be of the enum type itself; a plain
        // integer or a string never matches.
        return AllowedValues.Contains(value);
    }
}

/// <summary>
///     Any property with this attribute will be deployed optionally (based on a dependency to anothe property).
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class OptionalPropertyAttribute : Attribute
{
    /// <summary>
    /// Stays true on every instance; the effective flag comes from the dependency check in
    /// GetPairs.
    /// </summary>
    public bool IsOptional { get; private set; } = true;

    public string DependsOn { get; private set; } = string.Empty;

    public string DependentValue { get; private set; } = string.Empty;

    public OptionalPropertyAttribute() { }

    public OptionalPropertyAttribute(string dependsOn, string dependentValue)
    {
        DependsOn = dependsOn;
        DependentValue = dependentValue;
    }
}
