/*
 * Two levels, Debug and Information, valued 0 and 1.
 */
namespace Core.Enums;

public enum LogMessage
{
    Debug,
    Information
}
