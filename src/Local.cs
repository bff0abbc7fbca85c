/*
 * Holds user-facing strings as French and English text, mostly joined by a slash in one string,
 * either as constants or as small helpers that build a message from a value. It also holds
 * TrayMenu, a snapshot of the tray menu state whose Key method flattens every field into one
 * string, so equal field values give equal keys. Texts keeps no state: its helpers only
 * concatenate, or map a code to its text.
 */
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace AdminIN
{
    /// <summary>
    /// A few messages come as separate Fr and En constants (PinFr and PinEn, and the Consent, Widen
    /// and Ask pairs), which leaves the two languages apart for the caller to place; all the others
    /// hold both languages in one string.
    /// </summary>
    static class Texts
    {
        public const string Title = "AdminIN - aide de Quadeno";
        public const string PinFr = "Donnez ce numéro à Quadeno :";
        public const string PinEn = "Tell Quadeno this number:";
        public const string LangBlocked = "Les réglages de sécurité de ce PC bloquent AdminIN. / This PC's security settings block AdminIN.";
        public const string StopButton = "Arrêter / Stop";
        public const string CloseButton = "Fermer / Close";
        public const string CancelButton = "Annuler / Cancel";
        public const string RestartBack = "AdminIN revient tout seul après votre connexion à Windows. / AdminIN comes back by itself after you sign in.";
        /// <summary>
        /// Several strings contain non-ASCII characters, such as the ellipsis and accented letters,
        /// so the source file must be saved in an encoding that keeps them.
        /// </summary>
        public const string Restarting = "Redémarrage… / Restarting…";
        public const string RestartCancelling = "Annulation… / Cancelling…";
        public const string RestartCancelled = "Redémarrage annulé. / Restart cancelled.";
        public const string RestartNotCancelled = "Windows n'a pas pu annuler le redémarrage : il peut encore avoir lieu. / Windows could not cancel the restart: it may still happen.";
        public const string Ok = "ok";
        public const string Failed = "échec / failed";
        public const string ByeInstalled = "La visite est terminée. AdminIN reste installé : icône près de l'horloge (Paramètres > Applications pour le retirer). / The visit is over. AdminIN stays installed: icon near the clock (Settings > Apps to remove it).";
        public const string HashMismatch = "Le moteur d'AdminIN ne correspond pas à ce programme : AdminIN ne démarre pas. Téléchargez-le de nouveau. / AdminIN's engine does not match this program: AdminIN does not start. Download it again.";
        public const string AlreadyRunning = "AdminIN est déjà ouvert : sa fenêtre revient devant. / AdminIN is already open: its window comes to the front.";
        public const string AlreadyOtherSession = "AdminIN est déjà ouvert dans une autre session Windows de ce PC. / AdminIN is already open in another Windows session of this PC.";
        public const string StoppedByForce = "Le moteur ne répondait pas : AdminIN l'a arrêté de force. / The engine did not answer: AdminIN stopped it by force.";
        public const string ConsentHeadFr = "Quadeno veut garder un accès à ce PC, pour pouvoir vous aider plus tard sans tout refaire.";
        public const string ConsentHeadEn = "Quadeno wants to keep access to this PC, so he can help you later without starting over.";
        public const string ConsentLeadFr = "Avec AdminIN, Quadeno et son assistant IA pourront :";
        public const string ConsentLeadEn = "With AdminIN, Quadeno and his AI assistant will be able to:";
        public const string ConsentStaysFr = "AdminIN restera installé : icône près de l'horloge (sous la flèche ^ si elle est cachée), désinstallable dans Paramètres > Applications.";
        public const string ConsentStaysEn = "AdminIN stays installed: icon near the clock (under the ^ arrow if it is hidden), can be uninstalled in Settings > Apps.";
        public const string ConsentBackgroundFr = "Quadeno peut se connecter sans me demander, même si je ne suis pas là ; l'icône près de l'horloge devient verte quand il est connecté";
        public const string ConsentBackgroundEn = "Quadeno can connect without asking me, even when I'm away; the icon near the clock turns green while he is connected";
        public const string ConsentAskFr = "Quadeno doit me demander avant chaque connexion";
        public const string ConsentAskEn = "Quadeno must ask me before each connection";
        public const string ConsentChecksFr = "Vérifications de santé automatiques (lecture seule, sans vous déranger ; elles se font sans vous demander, même si vous choisissez « demander avant chaque connexion »)";
        /// <summary>
        /// Where the French text puts the quoted choice in guillemets, the English text uses
        /// escaped double quotes.
        /// </summary>
        public const string ConsentChecksEn = "Automatic health checks (read-only, without disturbing you; they run without asking, even if you choose \"ask before each connection\")";
        public const string ConsentAccept = "Accepter / Accept";
        public const string ConsentOnce = "Non merci, seulement aujourd'hui / No thanks, just today";
        public const string WidenHeadFr = "Quadeno demande plus d'accès :";
        public const string WidenHeadEn = "Quadeno asks for more access:";
        public const string WidenRefuse = "Refuser / Decline";
        public const string UacAsk = "Windows va demander l'accord d'un administrateur : cliquez Oui (ou entrez son mot de passe). / Windows will ask for an administrator's approval: click Yes (or enter their password).";
        public const string Installing = "Installation d'AdminIN… / Installing AdminIN…";
        public const string Installed = "AdminIN est installé : son icône est près de l'horloge (sous la flèche ^ si elle est cachée). / AdminIN is installed: its icon is near the clock (under the ^ arrow if it is hidden).";
        public const string NotInstalled = "AdminIN n'a pas été installé : une étape n'a pas abouti. / AdminIN was not installed: a step did not work.";
        public const string AnswerNotTaken = "Le serveur de Quadeno n'a pas pris la réponse : rien n'est installé. / Quadeno's server did not take the answer: nothing is installed.";
        public const string ConsentNotShown = "La demande d'accord de Quadeno n'a pas pu s'afficher. / Quadeno's request could not be shown.";
        public const string UacRefused = "Sans cet accord, AdminIN n'est pas installé : il sert seulement aujourd'hui. / Without that approval, AdminIN is not installed: it is for today only.";
        public const string OnlyToday = "D'accord : AdminIN sert seulement aujourd'hui. / All right: AdminIN is for today only.";
        public const string WidenAccepted = "Quadeno a maintenant plus d'accès à ce PC. / Quadeno now has more access to this PC.";
        public const string WidenRefused = "Rien n'a changé. / Nothing changed.";
        public const string WidenUacRefused = "Sans cet accord, rien n'a changé. / Without that approval, nothing changed.";
        public const string WidenFailed = "L'accès n'a pas changé : une étape n'a pas abouti. / The access did not change: a step did not work.";
        /// <summary>
        /// CloseBox has the same text as CloseButton but is a separate constant, so changing one
        /// leaves the other as it is; BarStop and MenuStop repeat StopButton in the same way.
        /// </summary>
        public const string CloseBox = "Fermer / Close";
        /// <summary>
        /// TrayIdle repeats Title's text as its own constant.
        /// </summary>
        public const string TrayIdle = "AdminIN - aide de Quadeno";
        public const string TrayNotifyTitle = "AdminIN";
        public const string TrayNotify = "Quadeno est connecté à ce PC. L'icône près de l'horloge (sous la flèche ^ si elle est cachée) le montre ; cliquez-la pour arrêter. / Quadeno is connected to this PC. The icon near the clock (under the ^ arrow if it is hidden) shows it; click it to stop.";
        public const string TrayAlready = "AdminIN est actif : son icône est près de l'horloge (sous la flèche ^ si elle est cachée). / AdminIN is running: its icon is near the clock (under the ^ arrow if it is hidden).";
        public const string BarText = "Quadeno utilise la souris et le clavier / Quadeno is using the mouse and keyboard";
        public const string BarStop = "Arrêter / Stop";
        public const string AskFr = "Quadeno veut se connecter :";
        public const string AskEn = "Quadeno wants to connect:";
        public const string AskAllow = "Autoriser / Allow";
        /// <summary>
        /// AskRefuse has the same text as WidenRefuse.
        /// </summary>
        public const string AskRefuse = "Refuser / Decline";
        /// <summary>
        /// The Tray restart texts mirror RestartBack, RestartCancelled and RestartNotCancelled. The
        /// two cancel texts are word for word the same, while TrayRestartBack speaks of the restart
        /// where RestartBack speaks of signing in.
        /// </summary>
        public const string TrayRestartBack = "AdminIN revient tout seul après le redémarrage. / AdminIN comes back by itself after the restart.";
        public const string TrayRestartCancelled = "Redémarrage annulé. / Restart cancelled.";
        public const string TrayRestartNotCancelled = "Windows n'a pas pu annuler le redémarrage : il peut encore avoir lieu. / Windows could not cancel the restart: it may still happen.";
        /// <summary>
        /// The host appears in both halves and nothing else is added; for host "h" the result is
        /// "Serveur : h  /  Server: h", with two spaces around the slash, unlike the other
        /// messages.
        /// </summary>
        public static string Server(string host) { return "Serveur : " + host + "  /  Server: " + host; }
        /// <summary>
        /// State maps a state code to its display text. Codes are lower-case and matched exactly,
        /// so "Active" or an unknown code falls through to default and is returned unchanged, and a
        /// null state comes back as null.
        /// </summary>
        public static string State(string state)
        {
            switch (state)
            {
                case "starting": return "Démarrage… / Starting…";
                case "connecting": return "Connexion au serveur… / Connecting to the server…";
                case "pending": return "En attente de Quadeno / Waiting for Quadeno";
                case "active": return "Quadeno est connecté / Quadeno is connected";
                case "offline": return "Serveur injoignable, nouvel essai… / Server unreachable, trying again…";
                case "stopping": return "Arrêt en cours… / Stopping…";
                case "ended": return "Terminé / Finished";
                default: return state;
            }
        }
        /// <summary>
        /// The wording is written out again here instead of being built from PinFr and PinEn, so a
        /// change to those constants does not reach this line; PinLine("1234") gives "Donnez ce
        /// numéro à Quadeno : 1234 / Tell Quadeno this number: 1234".
        /// </summary>
        public static string PinLine(string pin) { return "Donnez ce numéro à Quadeno : " + pin + " / Tell Quadeno this number: " + pin; }
        /// <summary>
        /// CloseIn(5) gives "Fermer (5) / Close (5)"; the count is inserted as it is, with no check
        /// for zero or negative values.
        /// </summary>
        public static string CloseIn(int s) { return "Fermer (" + s.ToString() + ") / Close (" + s.ToString() + ")"; }
        /// <summary>
        /// A CRLF separates the two halves, so French and English show on separate lines, and
        /// Restart(60) puts 60 in both. TrayRestart builds exactly the same text, so both must be
        /// edited together to stay alike.
        /// </summary>
        public static string Restart(int seconds) { return
            "Quadeno redémarre ce PC dans " + seconds.ToString() + " s. Enregistrez votre travail.\r\nQuadeno is restarting this PC in " + seconds.ToString() + " s. Save your work."; }
        /// <summary>
        /// Bye turns an end reason into a closing message. "closed" and "bye" share one text, and
        /// any other reason, null included, gets the unexpected-stop message. The 15 and 10 minutes
        /// exist only in the wording; nothing here enforces them.
        /// </summary>
        public static string Bye(string why)
        {
            switch (why)
            {
                case "stop": return "AdminIN est arrêté. Rien ne reste en marche. / AdminIN has stopped. Nothing keeps running.";
                case "refused": return "Quadeno a refusé la connexion. / Quadeno declined the connection.";
                case "expired": return "Quadeno n'a pas accepté dans les 15 minutes : relancez AdminIN si besoin. / Quadeno did not accept within 15 minutes: start AdminIN again if needed.";
                case "closed": case "bye": return "Quadeno a terminé la session. Merci ! / Quadeno ended the session. Thank you!";
                case "lost": return "Plus de contact avec le serveur depuis 10 minutes : AdminIN s'arrête. / No contact with the server for 10 minutes: AdminIN stops.";
                case "gone": return "AdminIN s'est arrêté. / AdminIN stopped.";
                case "error": return "AdminIN n'a pas pu se connecter. / AdminIN could not connect.";
                case "killed": return "AdminIN est arrêté (le moteur ne répondait plus). / AdminIN has stopped (the engine no longer answered).";
                default: return "AdminIN s'est arrêté de façon inattendue. / AdminIN stopped unexpectedly.";
            }
        }
        /// <summary>
        /// The code is a uint written by ToString in decimal, so a large code shows as a long
        /// decimal number, not in hex.
        /// </summary>
        public static string EngineCrashed(uint code) { return "Le moteur d'AdminIN s'est arrêté sans prévenir (code " + code.ToString() + "). / AdminIN's engine stopped without warning (code " + code.ToString() + ")."; }
        /// <summary>
        /// This helper and the ones after it insert their argument into both halves unchanged, with
        /// no escaping or trimming.
        /// </summary>
        public static string EngineMissing(string name) { return "Il manque une pièce d'AdminIN (" + name + ") : téléchargez-le de nouveau. / A piece of AdminIN is missing (" + name + "): download it again."; }
        public static string FolderFailed(string path, string why) { return "AdminIN ne peut pas préparer son dossier de travail (" + path + ", " + why + "). / AdminIN cannot prepare its work folder (" + path + ", " + why + ")."; }
        public static string StartFailed(string why) { return "AdminIN n'a pas pu démarrer son moteur (" + why + "). / AdminIN could not start its engine (" + why + ")."; }
        /// <summary>
        /// BadBase only formats the message around the refused address; it checks nothing itself.
        /// </summary>
        public static string BadBase(string b) { return "Adresse de serveur refusée : " + b + ". Ce programme ne se connecte qu'au serveur de Quadeno. / Server address refused: " + b + ". This program only connects to Quadeno's server."; }
        /// <summary>
        /// ServiceMode passes an unknown argument through Visit.Clean before it reaches this
        /// helper, and passes the literal "--console" when that switch is rejected.
        /// </summary>
        public static string BadArgs(string why) { return "Option non comprise : " + why + " / Option not understood: " + why; }
        /// <summary>
        /// hhmm is shown exactly as given; this helper does no time formatting.
        /// </summary>
        public static string TrayConnected(string hhmm) { return "Quadeno est connecté depuis " + hhmm + " / Quadeno connected since " + hhmm; }
        public static string AskLapse(string mmss) { return "Sans réponse, la demande expire dans " + mmss + ". / Without an answer, the request expires in " + mmss + "."; }
        public static string TrayRestart(int seconds) { return
            "Quadeno redémarre ce PC dans " + seconds.ToString() + " s. Enregistrez votre travail.\r\nQuadeno is restarting this PC in " + seconds.ToString() + " s. Save your work."; }
        /// <summary>
        /// These two longer texts put a blank line (two CRLF pairs) between the French and English
        /// paragraphs instead of a slash.
        /// </summary>
        public const string AskedTold = "AdminIN est déjà installé sur ce PC. Quadeno est prévenu que vous demandez de l'aide : pas besoin de numéro.\r\n\r\nAdminIN is already installed on this PC. Quadeno has been told you are asking for help: no number needed.";
        public const string AskedCall = "AdminIN est déjà installé sur ce PC (icône près de l'horloge). Quadeno peut se connecter sans numéro : appelez-le.\r\n\r\nAdminIN is already installed on this PC (icon near the clock). Quadeno can connect without a number: call him.";
        public const string MenuStop = "Arrêter / Stop";
        /// <summary>
        /// An empty hhmm shows as "aucune" and "none". hhmm must not be null, because its Length is
        /// read. TrayMenu.LastCheck starts as an empty string, which shows as none.
        /// </summary>
        public static string MenuLastCheck(string hhmm) { return "Dernière vérification : " + (hhmm.Length > 0 ? hhmm : "aucune") + " / Last check: " + (hhmm.Length > 0 ? hhmm : "none"); }
        public const string MenuAsk = "Me demander avant chaque connexion / Ask me before each connection";
        public const string MenuChecks = "Vérifications automatiques / Automatic checks";
        public const string MenuNotify = "Me prévenir quand Quadeno se connecte / Tell me when Quadeno connects";
        public const string MenuUninstall = "Désinstaller / Uninstall";
        public const string MenuNoService = "Le service AdminIN ne répond pas. / The AdminIN service does not answer.";
        public const string UninstallConfirm = "Désinstaller AdminIN ? Quadeno ne pourra plus se connecter à ce PC. / Uninstall AdminIN? Quadeno will no longer be able to connect to this PC.";
        public const string Uninstalling = "AdminIN se désinstalle. / AdminIN is uninstalling.";
        public const string UninstalledByOwner = "AdminIN est désinstallé de ce PC. / AdminIN has been uninstalled from this PC.";
        public const string UninstalledByLoic = "Quadeno a retiré AdminIN de ce PC. / Quadeno removed AdminIN from this PC.";
        public const string UninstallFailed = "La désinstallation n'a pas abouti. / The uninstall did not finish.";
        public const string UninstallNeedsAdmin = "Sans l'accord d'un administrateur, AdminIN ne peut pas être désinstallé d'ici : rien n'a été retiré. / Without an administrator's approval, AdminIN cannot be uninstalled from here: nothing was removed.";
        public const string NotInstalledHere = "AdminIN n'est pas installé à cet endroit. / AdminIN is not installed at this place.";
    }

    /// <summary>
    /// Key joins the five flags, which bool.ToString writes as True or False, and the two strings
    /// with '|' in a fixed order, so a default menu gives "False|False|False|False|False||". A null
    /// Status or LastCheck adds nothing to the key, because string concatenation treats null as
    /// empty.
    /// </summary>
    sealed class TrayMenu { public bool Service, Connected, Ask, Checks, Notify; public string Status = "", LastCheck = ""; public string Key() { return Service.ToString() + "|" + Connected.ToString() + "|" + Ask.ToString() + "|" + Checks.ToString() + "|" + Notify.ToString() + "|" + Status + "|" + LastCheck; } }
}
