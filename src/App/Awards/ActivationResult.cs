/*
 * Immutable outcome of one activation attempt, holding success and a message.
 */
namespace App.Awards;

internal sealed record ActivationResult(bool Success, string Message);
