/*
 * A marker interface that declares no members.
 */
namespace GARVANIA.Shared.Interfaces;

public interface IPublish;
