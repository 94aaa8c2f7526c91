/*
 * Defines an immutable record that carries a command name, two numbers, text and a phase.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace SyvaRix.Services;

internal sealed record AdaptiveTouchLanCommand(
    string Command,
    double Value,
    double Value2,
    string Text,
    string Phase);
