/*
 * Declares a record that pairs an action Id with a Label.
 */
namespace TalneNex.Shared;

public sealed record GameAction(string Id, string Label);
