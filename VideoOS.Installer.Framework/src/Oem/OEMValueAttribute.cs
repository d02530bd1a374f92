/*
 * A marker attribute for properties that carries no data of its own.
 */
namespace VideoOS.Installer.Framework.Oem;

[AttributeUsage(AttributeTargets.Property)]
public class OEMValueAttribute : Attribute
{ }
