/*
 * Declares how a 3D Secure callback form is checked: a validator takes the 3D type and the posted
 * fields and returns an MdResult, which only its two factories can build.
 */
namespace Telbeto.PaymentSystem.Sdk.MdStatus;

public enum ThreeDSecureType
{
    ThreeD,
    ThreeDPay
}

public interface IMdStatusValidator
{
    MdResult Validate(ThreeDSecureType threeDSecureType, Dictionary<string, string> form);
}

public interface IMdStatusValidationModule
{
    IMdStatusValidator MdStatusValidator { get; }
}

public class MdResult
{
    public bool IsSuccess { get; private init; }

    public string? Status { get; private init; }

    public string? Message { get; private init; }

    public static MdResult Success(string status) => new() { IsSuccess = true, Status = status };

    /// <summary>
    /// IsSuccess stays false and Status stays null; a null message is accepted.
    /// </summary>
    public static MdResult Failed(string? message) => new() { Message = message };
}
