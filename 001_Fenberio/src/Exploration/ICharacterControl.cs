namespace Fenberio.Exploration
{
    /// <summary>
    /// Marks a character component that acts on player control; CharacterRespawn disables every
    /// such behaviour while the character is dead.
    /// </summary>
    public interface ICharacterControl
    {
    }
}
