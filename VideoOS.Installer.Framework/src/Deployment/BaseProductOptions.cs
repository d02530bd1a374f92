using System;
using System.Reflection;
using System.Text.Json.Serialization;
using VideoOS.Installer.Framework.Interop;
using VideoOS.Installer.Framework.Serialization;
using VideoOS.Installer.Framework.Utilities;
using Trace = System.Diagnostics.Trace;

namespace VideoOS.Installer.Framework.Deployment;

/// <summary>
///     Base product options.
/// </summary>
[JsonConverter(typeof(ProductOptionsConverter))]
public abstract class BaseProductOptions
{
    /// <summary>
    ///     Gets the name of the type.
    /// </summary>
    /// <value>
    ///     The name of the type.
    /// </value>
    public string TypeName { get; private set; }

    /// <summary>
    /// Initializes a new instance and records the concrete type name.
    /// </summary>
    public BaseProductOptions()
    {
        // TypeName records the runtime type, so a derived class reports its own name rather than
        // the base name; GetPairs excludes it from the option list.
        TypeName = GetType().Name;
    }

    /// <summary>
    /// Validates whether the provided string value can be assigned to the specified property.
    /// </summary>
    /// <param name="property">The target property.</param>
    /// <param name="stringValue">The string value to validate.</param>
    /// <returns>true if the value is valid for the property; otherwise false.</returns>
    protected virtual bool ValidateSetValue(PropertyInfo property, string stringValue)
    {
        // The base accepts every value; SetOption throws ArgumentException whenever an override
        // returns false.
        return true;
    }

    /// <summary>
    /// Gets the option name/value pairs for configurable product properties.
    /// </summary>
    /// <param name="withValues">True to include current property values and optional flags; false to only list property names.</param>
    /// <returns>A collection of option name/value pairs.</returns>
    public IEnumerable<OptionNameValue> GetPairs(bool withValues = true)
    {
        var optionType = GetType();
        // Every public property except TypeName becomes an option, matched without regard to case,
        // including properties declared in derived classes.
        var options = optionType.GetProperties().Where(p => !p.Name.Equals(nameof(TypeName), StringComparison.OrdinalIgnoreCase));
        var pairs = new List<OptionNameValue>();
        if (withValues == false)
        {
            // only names
            foreach (var prop in options)
            {
                pairs.Add(new OptionNameValue(prop.Name, string.Empty));
            }
        }
        else
        {
            // Maps each property to the property it depends on, only for properties whose
            // OptionalProperty attribute names a non-empty DependsOn.
            var dependencies = options.Where(p => !string.IsNullOrEmpty(p.GetCustomAttribute<OptionalPropertyAttribute>()?.DependsOn))
               .ToDictionary(p => p.Name, p => p.GetCustomAttribute<OptionalPropertyAttribute>()!.DependsOn);

            foreach (var property in options)
            {
                var value = property.GetValue(this);
                // A bool becomes "True" when set and an empty string when false; null values of
                // other types also become an empty string.
                var pair = value switch
                {
                    string str => new OptionNameValue(property.Name, str),
                    bool boolean => new OptionNameValue(property.Name, boolean ? "True" : string.Empty),
                    _ => new OptionNameValue(property.Name, value?.ToString() ?? string.Empty)
                };

                // the dependencies check
                if (dependencies.TryGetValue(property.Name, out var dependencyValue))
                {
                    // When the named dependency does not exist, the pair is kept with IsOptional
                    // left false.
                    var dependency = options.FirstOrDefault(p => p.Name == dependencyValue);
                    if (dependency != null)
                    {
                        var optionalAtt = property.GetCustomAttribute<OptionalPropertyAttribute>();
                        var dependencyCurrentValue = dependency.GetValue(this);
                        // The property counts as optional unless the dependency's current ToString
                        // text exactly matches DependentValue, compared case-sensitively; a null
                        // dependency always makes it optional.
                        pair.IsOptional = dependencyCurrentValue == null || dependencyCurrentValue.ToString() != optionalAtt?.DependentValue;
                        if (pair.IsOptional)
                        {
                            // Optional dependent properties are left out of the result entirely,
                            // so callers see only options that currently apply.
                            continue;
                        }
                    }
                }
                else
                {
                    // no dependency: optional when marked with the attribute
                    pair.IsOptional = property.CustomAttributes.Any(a => a.AttributeType == typeof(OptionalPropertyAttribute));
                }

                pairs.Add(pair);
            }
        }

        return pairs;
    }

    /// <summary>
    /// Casts the current instance to the specified derived product options type if compatible.
    /// </summary>
    /// <typeparam name="T">The target type derived from BaseProductOptions.</typeparam>
    /// <returns>The cast instance or null if the cast is not possible.</returns>
    public T? As<T>()
        where T : BaseProductOptions
    {
        return this as T;
    }

    /// <summary>
    /// Sets an option on the product options instance, handling encryption for annotated properties.
    /// </summary>
    /// <param name="propertyName">The property name to set.</param>
    /// <param name="value">The value to assign or the encrypted token if storeEncrypted is true.</param>
    /// <param name="productDefinition">The current product definition used to persist encrypted values.</param>
    /// <param name="storeEncrypted">True to store the encrypted reference token in the property.</param>
    public void SetOption(string propertyName, string value, ProductDefinition? productDefinition = null, bool storeEncrypted = false)
    {
        var type = GetType();
        // An unknown property name is ignored silently rather than raising an error.
        var prop = type.GetProperty(propertyName);
        if (prop != null)
        {
            var encAtt = prop.GetCustomAttribute<EncryptedOptionAttribute>(true);
            // Encryption happens only when a product definition is supplied; without one the plain
            // value is assigned as given.
            if (encAtt != null && productDefinition != null) // check for encrypted option
            {
                var encryptedContent = Singleton<ConfigurationHelper>.Instance.AddProductSecret(productDefinition, propertyName, value, encAtt.Info);
                if (storeEncrypted)
                {
                    // Without storeEncrypted the property keeps the plain value even though the
                    // secret was recorded in the vault.
                    value = encryptedContent;
                }
            }

            if (ValidateSetValue(prop, value))
            {
                // The string is converted to the property type before assignment; an empty string
                // sets the type's default value.
                prop.SetValue(this, ConvertOptionValue(prop.PropertyType, value));
            }
            else
            {
                throw new ArgumentException("Invalid value [" + value + "] for property " + propertyName);
            }
        }
    }

    private static object? ConvertOptionValue(Type propertyType, string value)
    {
        if (propertyType == typeof(string) || propertyType == typeof(object))
        {
            return value;
        }

        if (string.IsNullOrEmpty(value))
        {
            return propertyType.IsValueType ? Activator.CreateInstance(propertyType) : null;
        }

        var target = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
        return target.IsEnum
            ? Enum.Parse(target, value, true)
            : Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Applies configured options from a deployment json to the current instance.
    /// </summary>
    /// <param name="config">The product configuration to read from.</param>
    /// <param name="productDefinition">The product definition used for secret resolution.</param>
    internal void FromConfiguredOptions(ProductConfig config, ProductDefinition? productDefinition = null)
    {
        if (config.Options != null)
        {
            foreach (var option in config.Options)
            {
                // No product definition is passed by default, so encrypted options load as given
                // unless one is supplied.
                SetOption(option.Name, option.Value, productDefinition);
            }
        }
    }

    /// <summary>
    /// Validates the current options and, if needed, the related Windows identity.
    /// </summary>
    /// <param name="errorMessage">Outputs an error message if validation fails.</param>
    /// <returns>True if options and identity (if present) are valid; otherwise false.</returns>
    public virtual bool IsValid(out string errorMessage)
    {
        string? identityValue = null;
        string? passwordValue = null;

        var encryptedProperties = GetType()
            .GetProperties()
             .Where(p => p.GetCustomAttribute<EncryptedOptionAttribute>() != null);

        foreach (var prop in encryptedProperties)
        {
            var att = prop.GetCustomAttribute<EncryptedOptionAttribute>(true);
            if (att != null)
            {
                // If several properties carry the same Info, the last one read wins.
                if (att.Info == EncryptedOptionInfo.ServiceName)
                {
                    identityValue = prop.GetValue(this)?.ToString();
                }
                else if (att.Info == EncryptedOptionInfo.ServicePassword)
                {
                    passwordValue = prop.GetValue(this)?.ToString();
                }
            }
        }

        // The account checks run only when both the service account and the password are
        // non-empty; otherwise validation passes.
        if (!string.IsNullOrEmpty(identityValue) && !string.IsNullOrEmpty(passwordValue))
        {
            errorMessage = string.Empty;
            System.Security.SecureString password;
            try
            {
                // Stored passwords may be encrypted or plain text; a failed decrypt falls back to
                // treating the value as plain text.
                password = EncryptionHelper.DecryptToSecureString(passwordValue);
            }
            catch
            {
                password = passwordValue.AsSecureString();
            }

            var user = CredentialsHelper.TransformCredentials(identityValue, password);
            // Validate Windows account/password and Administrators membership when required
            if (user != null)
            {
                // On a domain, a credential failure stops here; success continues to the
                // Administrators check below.
                if (CredentialsHelper.IsInDomain())
                {
                    if (!CredentialsHelper.ValidateCredentials(user, password))
                    {
                        errorMessage = "Invalid user identity!";

                        return false;
                    }
                }
                else
                {
                    // standalone check credentials
                    bool chk = CredentialsHelper.ValidateCredentials(user, password);
                    // Outside a domain, the result of the credential check is returned directly
                    // and the Administrators check is skipped; the message is set even when the
                    // check succeeds.
                    errorMessage = "Invalid user credentials!";

                    return chk;
                }
            }

            // check membership
            if (user != null)
            {
                if (!user.IsAdministrator)
                {
                    Trace.WriteLine("Invalid membership!");
                    errorMessage = $"The provided account {identityValue} is not in Administrators group!";

                    return false;
                }
            }
            else
            {
                // An account that cannot be resolved always fails validation.
                errorMessage = $"Cannot resolve account {identityValue}!";

                return false;
            }
        }

        errorMessage = string.Empty;

        return true;
    }
}
