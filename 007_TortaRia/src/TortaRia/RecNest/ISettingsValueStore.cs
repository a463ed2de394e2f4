/*
 * Declares a part-source mode enum and a string settings store keyed by path and name.
 */
namespace TortaRia.RecNest;

public enum PartSourceMode
{
    Entity,
    Number,
    /// <summary>
    /// Identifier has the same value as Entity, so the two cannot be told apart once set.
    /// </summary>
    Identifier = Entity,
}

public interface ISettingsValueStore
{
    /// <summary>
    /// The nullable return lets implementations report an absent value as null.
    /// </summary>
    string? Read(string path, string name);

    void Write(string path, string name, string value);
}
