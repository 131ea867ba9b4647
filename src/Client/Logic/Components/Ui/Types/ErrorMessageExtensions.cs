/*
 * HasError is true only for a non-null error whose message is non-empty.
 */
namespace Shared.Client.Logic.Components.Ui.Types;

public static class ErrorMessageExtensions
{
    public static bool HasError(this ErrorMessage? errorMessage) => !string.IsNullOrEmpty(errorMessage?.Message);
}
