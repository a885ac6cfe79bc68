/*
 * Declares a sealed service class that has no members.
 */
namespace FiveAvalonia.Services;

public sealed class PhotoActivationService
{
}
