/*
 * Bit flags used as a script's ScriptFlags; NONE sets no bit.
 */
namespace Core.Enums;

[Flags]
public enum GatewayFlags
{
    NONE = 0,
    OnyxGateway = 1
}
