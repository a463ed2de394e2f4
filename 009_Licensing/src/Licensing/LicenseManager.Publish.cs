namespace Licensing {
    internal static partial class LicenseManager
    {
        /// <summary>
        /// Pushes an applied result out to the environment flags: on for a valid licence, off
        /// otherwise.
        /// </summary>
        private static void Publish(ValidationResult result) => SetActivationFlags(result.IsValid());
    }
}
