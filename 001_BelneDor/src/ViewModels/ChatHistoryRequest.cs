/*
 * Pairs a sequence number and an epoch as one immutable value.
 */
namespace BelneDor.ViewModels;

internal readonly record struct ChatHistoryRequest(long Sequence, long Epoch);
