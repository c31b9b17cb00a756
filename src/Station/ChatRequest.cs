/*
 * Immutable record holding one string of user-supplied text as its only value.
 */
namespace TalroTix.Station;

public record ChatRequest(string UserText);
