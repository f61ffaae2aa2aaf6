/*
 * Records for input commands, whose optional fields default to zero, null or false, and for device
 * presence.
 */
namespace TalneNex.Shared;

public sealed record InputCommand(
    string Type,
    int X = 0,
    int Y = 0,
    string? Button = null,
    int KeyCode = 0,
    bool IsDown = false);

public sealed record DevicePresence(
    string Code,
    bool Online);
