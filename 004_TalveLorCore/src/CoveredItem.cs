/*
 * Pairs a check item with an item text and a detail text.
 */
namespace TalveLor.Core;

public sealed record CoveredItem(CheckItem Key, string Item, string Detail);
