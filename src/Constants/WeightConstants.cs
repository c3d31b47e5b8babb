/*
 * Shared weight constants, including the USPS dimensional weight divisor.
 */
namespace MileTia.Common.Constants;

public static class WeightConstants 
{
    public static readonly decimal UspsDimensionalWeightDivisor = 166m;
}
