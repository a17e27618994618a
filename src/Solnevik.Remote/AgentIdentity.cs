/*
 * Agent version, OS and machine name, sent in pair and poll requests.
 */
namespace Solnevik.Remote;
public sealed record AgentIdentity(string Version, string Os, string MachineName);
