/*
 * The one type of the test mod's soft dependency; its assembly is absent when the game runs.
 */
namespace SoftDependency
{
    public sealed class Packet
    {
    }
}
