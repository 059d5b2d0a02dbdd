/*
 * Carries the outcome of a publish call: the record's ids, whether it was published or
 * overwritten, an error flag and a message.
 */
using GARVANIA.Shared.Interfaces;

namespace ZENNOVEL.DTOs
{
    public class Publish : IPublish
    {
        public string? Id { get; init; }
        public string? Gid { get; init; }

        public bool IsPublished { get; init; }
        public bool Overwritten { get; init; }
        public bool Error { get; init; }

        public string? Message { get; init; }
    }
}
