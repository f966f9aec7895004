// Working replacement of BepInEx's AcceptableValueBase, written for this project's callers.
namespace BepInEx.Configuration
{
    /// <summary>
    /// Limits the values a setting takes. ToDescriptionString gives the comment line written to the
    /// file above the setting.
    /// </summary>
    public abstract class AcceptableValueBase
    {
        /// <summary>The nearest acceptable value to the given one.</summary>
        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        public abstract string ToDescriptionString();
    }
}
