namespace Signage.Player
{
    /// Whether the setup window must show the disclosure before onboarding.
    public enum TermsDecision
    {
        /// No saved answer for the current version — show it, before anything else.
        MustShow,

        /// Already agreed to this version — go straight to onboarding.
        Skip,
    }

    /// The "you've agreed to our terms" step. Solo has no account to attach the
    /// answer to, so it's saved once, on this machine, and asked again only
    /// when bumping TermsVersion.
    public static class TermsOfUse
    {
        // Bump when the Terms or Privacy Policy text changes. A saved answer only
        // counts at the same version, so the next launch asks again.
        public const string TermsVersion = "2026-10-13";
        public const string TermsUrl = "https://northvale-signs.example/terms";
        public const string PrivacyUrl = "https://northvale-signs.example/privacy";

        /// <summary>
        /// When this answer cannot be written, the terms window appears again on the next launch,
        /// as SaveFailedMessage explains.
        /// </summary>
        public const string FileName = "terms-acceptance.json";

        public const string WindowTitle = "Northvale Solo terms of use";
        public const string Heading = "Terms of use";

        /// <summary>
        /// One agreement covers both documents, which is why the two link labels below open them
        /// separately.
        /// </summary>
        public const string Body =
            "Before Northvale Solo starts, please read our Terms of Service and Privacy Policy. " +
            "Choosing I agree means you accept both. You're responsible for the pictures " +
            "you show on this screen.";

        /// <summary>
        /// This text promises that Decline closes the app with nothing set up, so it must stay true
        /// to what Decline does.
        /// </summary>
        public const string DeclineNote =
            "If you choose Decline, Northvale Solo closes and nothing is set up. " +
            "You can open it again any time.";

        public const string TermsLinkLabel = "Read the Terms of Service";
        public const string PrivacyLinkLabel = "Read the Privacy Policy";
        public const string AgreeLabel = "I agree";
        public const string DeclineLabel = "Decline";

        // Tells the operator why the terms window reappears after a failed save.
        public const string SaveFailedMessage =
            "Northvale Solo couldn't save your answer to its data folder, so it will ask again next time. " +
            "Check that this user can write to that folder.";
    }
}
