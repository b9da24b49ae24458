/*
 * NoSupport is one shared instance with Supported false. OrderReward decides whether a reward is
 * used.
 */
namespace Telbeto.PaymentSystem.Sdk.Types.Reward;

public class RewardQuery;

public class RewardQueryResult
{
    public static RewardQueryResult NoSupport { get; } = new() { Supported = false };

    public bool Supported { get; private init; }
}

/// <summary>
/// Siparişte kullanılacak ödül (bonus) tutarı
/// </summary>
public class OrderReward
{
    public decimal? Amount { get; set; }

    /// <summary>
    /// Null, zero or negative gives amount 0 and false; 10.25 gives 10.25 and true.
    /// </summary>
    public bool TryGetRewardAmount(out decimal amount)
    {
        amount = Amount ?? 0;
        return amount > 0;
    }
}
