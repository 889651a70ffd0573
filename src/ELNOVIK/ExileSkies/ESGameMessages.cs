// As text is here, just must declare to constaint this specify error messages, this is not localized codes, you will have to handle language management.
namespace ELNOVIK.ExileSkies
{
    /// <summary>
    /// Compile-time constants, copied into each calling assembly, so changing one needs those
    /// assemblies rebuilt. The texts are English only and not localized.
    /// </summary>
    public static class ESGameMessages
    {
        public const string ERROR_BOOST_IS_OVERHEATED = "Repair your engine before boosting it.";
        public const string ERROR_NO_VALID_TARGET = "No valid target!";
        public const string ERROR_LOCKING_IN_PROGRESS = "Wait for your cannons to lock onto the target.";
        public const string ERROR_MISSILE_IS_RELOADING = "Missile is reloading!";
        public const string ERROR_CANNON_IS_RELOADING = "Cannon is reloading!";
        public const string ERROR_TARGET_OUT_OF_RANGE = "Target out of cannon shooting area.";
        public const string ERROR_REACHED_SPACE_BORDERS = "Reached limit of fly space.";
    }
}
