/*
 * Collects the web signer's route strings: a root name, a client folder name, and two base paths,
 * one for the signature-context controller and one for resources, each followed by the action
 * names listed under it.
 */
namespace CyriRio.WebSigner
{
    public static class ControllerPaths
    {
        public const string ASDWEBSIGNER_ROOT_PATH = "SOLRADEXWebSigner";

        public const string CLIENT_FOLDER = "Client";

        /// <summary>
        /// The root segment is written out here instead of being built from ASDWEBSIGNER_ROOT_PATH,
        /// so renaming the root also means editing this and RESOURCES_PATH.
        /// </summary>
        public const string CONTROLLER_PATH = "SOLRADEXWebSigner/SignatureContext";

        public const string CREATE_SIGNATURE_SESSION_PATH = "CreateSignatureSession";

        public const string CONNECT_TO_SESSION_PATH = "ConnectToSession";

        public const string END_SESSION_PATH = "EndSession";

        public const string CANCEL_SESSION_PATH = "CancelSession";

        public const string GET_NEXT_SESSION_STATUS_PATH = "GetNextSessionStatus";

        public const string WAIT_FOR_SESSION_IS_ALIVE_PATH = "WaitForSessionIsAlive";

        public const string GET_DOCUMENT_PATH = "GetDocument";

        public const string GET_CONTENTS_PATH = "GetContents";

        public const string GET_INVALID_CERTIFICATES = "GetInvalidCertificates";

        public const string RESOURCES_PATH = "SOLRADEXWebSigner/Resources";

        public const string JAVA_SCRIPT_PATH = "JavaScript";

        public const string HELP_PATH = "Help";

        public const string HELP_CSS_PATH = "HelpCss";

        public const string INSTALLER_PATH = "Installer";
    }
}
