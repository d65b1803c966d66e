/*
 * Declares the three-valued BoostVerdict enum: Kept, DirectFaster and NoData.
 */
namespace ObvoLia.NetBoost.Boost;

/// <summary>
/// Kept is the default value, since its underlying value is 0.
/// </summary>
public enum BoostVerdict { Kept, DirectFaster, NoData }
