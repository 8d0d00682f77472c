/*
 * Key and display label pair for one receive filter choice.
 */
namespace Scanner.Domain.DataReceive;

public sealed record ReceiveFilterOption(string Key, string Label);
