/*
 * Extension methods that round decimals to two or three places, turn amounts and quantities into
 * integer strings of hundredths and thousandths, and split an amount at a 0.10 step.
 */
namespace Resto.Front.Api.pRRO;

using System;

public static class DecimalExtension
{
	public static decimal roundCoefficient = new decimal(0.10);

	public static decimal getDecimalWithTwoZero(this decimal sum) =>
		Math.Round(sum + 0.00M, 2);

	public static decimal getDecimalWithThreeZero(this decimal sum) =>
		Math.Round(sum + 0.000M, 3);

	/// <summary>
	/// Multiplies by 100 and rounds to an integer with Math.Round's default to-even rule, so 12.345
	/// becomes 1234.5 and then "1234".
	/// </summary>
	public static string getRoundSumFromDecimal(this decimal numeric) =>
		(numeric != 0M) ?
			Math.Round(numeric * new decimal(100)).ToString()
			:
			"0";

	public static string getRoundQuantity(this decimal quantity) =>
		Math.Round(quantity * new decimal(1000)).ToString();

	/// <summary>
	/// Возвращает остаток суммы от деления на 10 центов (размер округления).
	/// </summary>
	/// <param name="input"> сумма.</param>
	/// <returns>Остаток округления.</returns>
	public static decimal RoundSum(this decimal input) =>
		(input != 0M) ?
			Math.Round((input % roundCoefficient), 2)
			:
			0.00M;

	/// <summary>
	/// Subtracts the remainder that RoundSum returns, so 12.37 gives 12.37 − 0.07 = 12.30; the
	/// remainder keeps the sign of the input, so −12.37 gives −12.30.
	/// </summary>
	public static decimal SumWithOutRounding(this decimal input) =>
		(input != 0M) ?
			Math.Round(input - (input % roundCoefficient), 2)
			:
			0.00M;

	public static bool HaveRounding(this decimal input) =>
		((input != 0M) && ((input % roundCoefficient) != 0));
}
