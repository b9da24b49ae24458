/*
 * Checks a 3-D Secure callback form: its Eci value must be one listed for the requested flow;
 * otherwise the failure carries the form's ErrMsg.
 */
namespace Telbeto.PaymentSystem.Qnb;

using System;
using System.Collections.Generic;
using System.Linq;
using Telbeto.PaymentSystem.Sdk.MdStatus;

public class QnbMdValidator : IMdStatusValidator {
    public static IMdStatusValidator Instance { get; set; } = new QnbMdValidator();

    /// <summary>
    /// A flow type missing from this map always fails.
    /// </summary>
    static Dictionary<ThreeDSecureType, string[]> statusOfPaymentOption = new(){
        { ThreeDSecureType.ThreeD, new[]{ "06", "01" }},
        { ThreeDSecureType.ThreeDPay, new[]{ "05", "02" }}
    };

    const string MD_KEY = "Eci";
    public MdResult Validate(ThreeDSecureType threeDSecureType, Dictionary<string, string> form) {
        // Copying with an ignore-case comparer lets "eci" match; form keys differing only by case
        // make this constructor throw.
        var nonCaseSensitiveDict = new Dictionary<string, string>(form, StringComparer.InvariantCultureIgnoreCase);
        if (!nonCaseSensitiveDict.TryGetValue(MD_KEY, out var status)) {
            return MdResult.Failed(nonCaseSensitiveDict.GetValueOrDefault("ErrMsg"));
        }

        // The match is exact ordinal string equality, so "6" fails where "06" passes.
        if (statusOfPaymentOption.TryGetValue(threeDSecureType, out var statusArr) && statusArr.Contains(status)) {
            return MdResult.Success(status);
        } else {
            return MdResult.Failed(nonCaseSensitiveDict.GetValueOrDefault("ErrMsg"));
        }
    }
}
