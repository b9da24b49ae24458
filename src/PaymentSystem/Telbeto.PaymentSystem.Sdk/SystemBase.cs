/*
 * Describes a payment system to its host. Each concrete SystemBase reports its capability flags
 * through Attributes. It takes its settings as a SystemParametersBase subclass, whose type
 * ParametersTypeDefinition names. Its identity sits in a SystemDefinition attribute, which
 * GetDefinition reads by reflection.
 */
using System.Reflection;

namespace Telbeto.PaymentSystem.Sdk;

/// <summary>
/// Platformun anahtarı ile çözdüğü ödeme sistemi
/// </summary>
public abstract class SystemBase
{
    public abstract SystemAttributes Attributes { get; }

    public abstract void SetSystemParameters(SystemParametersBase parameters);

    /// <summary>
    /// Throws InvalidOperationException naming T when the class has no SystemDefinition attribute,
    /// rather than returning null.
    /// </summary>
    public static SystemDefinitionAttribute GetDefinition<T>() where T : SystemBase =>
        typeof(T).GetCustomAttribute<SystemDefinitionAttribute>()
        ?? throw new InvalidOperationException($"{typeof(T).Name} has no SystemDefinition");
}

[AttributeUsage(AttributeTargets.Class)]
public class SystemDefinitionAttribute : Attribute
{
    public string Id { get; set; } = string.Empty;

    public string Key { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;
}

[AttributeUsage(AttributeTargets.Property)]
public class SystemParameterAttribute : Attribute
{
    public bool Sensetive { get; set; }

    /// <summary>
    /// True by default, so only Editable = false marks a parameter read-only.
    /// </summary>
    public bool Editable { get; set; } = true;
}

public abstract class SystemParametersBase;

public class SystemAttributes
{
    public bool DirectPayment { get; set; }

    public bool RewardQuery { get; set; }

    public bool SecurePayment { get; set; }

    public bool TransactionStatusQuery { get; set; }

    public Type? ParametersTypeDefinition { get; set; }
}

/// <summary>
/// ISO 4217 para birimi; Number sayısal kodudur (TRY için 949)
/// </summary>
public class Currency
{
    public int Number { get; set; }
}
