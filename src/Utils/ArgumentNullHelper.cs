/*
 * Guard helpers that throw ArgumentNullException named after the caller's argument expression,
 * which CallerArgumentExpression captures.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Elladex.Nats.Utils;

internal class ArgumentNullHelper
{
	public static void ThrowIfNull([NotNull] object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
	{
		if (argument == null) {
			Throw(paramName);
		}
	}

	/// <summary>
	/// Empty and whitespace-only strings also throw ArgumentNullException rather than
	/// ArgumentException, so callers see one exception type.
	/// </summary>
	public static void ThrowIfNullOrWhiteSpace([NotNull] string? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
	{
		if (string.IsNullOrWhiteSpace(argument))
		{
			Throw(paramName);
		}
	}

	[DoesNotReturn]
	internal static void Throw(string? paramName)
	{
		throw new ArgumentNullException(paramName);
	}
}
