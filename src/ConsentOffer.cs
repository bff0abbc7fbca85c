/*
 * Parses and checks a consent offer from JSON, records the visitor's choice, and builds the JSON
 * answer lines sent back to the server. Parse pulls the pc id out separately, so a failure can
 * still be answered for a readable pc, then hands off to From. From checks pc, caps, connect mode
 * and flags in turn and stops at the first bad field with an error. ConsentChoice gives window
 * buttons and scripted spellings one shape, and ConsentAnswers writes the "once", "failed" and
 * "accepted" answers, the accepted one combining the offer's caps with the choice's connect and
 * checks.
 */
using System.Collections.Generic;

namespace AdminIN
{
    internal sealed class ConsentOffer
    {
        public string Pc = "";
        public List<string> Caps = new List<string>();
        public string Connect = "background";
        public bool Checks = true;
        public bool Widen;

        /// <summary>
        /// The out pc is filled even when From rejects the offer, but only with a value that
        /// matches PcId; a malformed pc comes back null, so the caller does not echo it in a failed
        /// answer.
        /// </summary>
        public static ConsentOffer Parse(string json, out string error, out string pc)
        {
            error = null;
            IDictionary<string, object> o = Json.Parse(json);
            pc = Json.Str(o, "pc");
            if (pc != null && !PcSettings.PcId.IsMatch(pc)) pc = null;
            return From(o, out error);
        }

        // The elevated process gets the offer as the visit parsed it.
        public static ConsentOffer From(IDictionary<string, object> o, out string error)
        {
            error = null;
            if (o == null) { error = "bad consent"; return null; }

            var offer = new ConsentOffer();
            offer.Pc = Json.Str(o, "pc") ?? "";
            if (!PcSettings.PcId.IsMatch(offer.Pc))
            {
                error = "bad consent: pc";
                return null;
            }

            // A missing caps list is rejected here; an empty list goes on to Ordered.
            var caps = Json.Strings(o, "caps");
            if (caps == null) { error = "bad consent: caps"; return null; }
            string bad;
            // Ordered returns null when an entry is unknown and names that entry in bad; otherwise
            // the offer keeps the list in the order Ordered gives.
            offer.Caps = AdminIN.Caps.Ordered(caps, out bad);
            if (offer.Caps == null)
            {
                error = "unknown capability " + Visit.Clean(bad);
                return null;
            }

            // An absent connect means "background"; any value other than "background" or "ask"
            // fails the whole offer.
            offer.Connect = Json.Str(o, "connect") ?? "background";
            if (offer.Connect != "background" && offer.Connect != "ask")
            {
                error = "bad consent: connect";
                return null;
            }
            // Absent checks defaults to true, while widen is set only when the key is explicitly
            // true, so null and false both give false.
            offer.Checks = Json.Bool(o, "checks") ?? true;
            offer.Widen = Json.Bool(o, "widen") == true;
            return offer;
        }

        /// <summary>
        /// Gives the same keys From reads, so the elevated copy can rebuild and recheck the offer
        /// from this dictionary.
        /// </summary>
        public Dictionary<string, object> ToDict()
        {
            return new Dictionary<string, object>()
            {
                { "pc", Pc }, { "caps", Caps.ToArray() },
                { "connect", Connect }, { "checks", Checks }, { "widen", Widen }
            };
        }
    }

    // The visitor's choice. The window and the scripted choices all
    // produce this, so one answer path does the rest.
    internal sealed class ConsentChoice
    {
        public bool Accept;
        public string Why = "";   // "" when accepted | "declined" | "closed" | "timeout"
        public string Connect = "background";   // the offer's own, unless changed
        public bool Checks = true;

        /// <summary>
        /// A non-accepted choice: Connect and Checks keep their defaults, because a refusal uses
        /// neither.
        /// </summary>
        public static ConsentChoice Once(string why)
        {
            return new ConsentChoice { Accept = false, Why = why };
        }

        // --selftest-choice: the spellings a button can produce; any other
        // spelling is null.
        public static ConsentChoice Scripted(string spec, ConsentOffer offer)
        {
            switch (spec ?? "")
            {
                case "accept":
                    // "accept" keeps the offer's own settings; the variants override connect to
                    // "ask", checks to false, or both.
                    return new ConsentChoice { Accept = true, Connect = offer.Connect, Checks = offer.Checks };
                case "accept-ask":
                    return new ConsentChoice { Accept = true, Connect = "ask", Checks = offer.Checks };
                case "accept-nochecks":
                    return new ConsentChoice { Accept = true, Connect = offer.Connect, Checks = false };
                case "accept-ask-nochecks":
                    return new ConsentChoice { Accept = true, Connect = "ask", Checks = false };
                case "refuse":
                // "refuse" and "once" both map to the reason "declined".
                case "once":
                    return Once("declined");
                case "close":
                    return Once("closed");
                case "timeout":
                    return Once("timeout");
                default:
                    return null;
            }
        }
    }

    // The answer lines the visiting AdminIN sends, built in one place.
    internal static class ConsentAnswers
    {
        public static string Once(string pc, string why)
        {
            return Json.Write(new Dictionary<string, object>()
            {
                { "answer", "once" }, { "pc", pc }, { "why", why }
            });
        }

        public static string Failed(string pc, string error)
        {
            // The error text goes through Visit.Clean before it is sent; the pc is written as
            // given.
            return Json.Write(new Dictionary<string, object>()
            {
                { "answer", "failed" }, { "pc", pc }, { "error", Visit.Clean(error) }
            });
        }

        // The accepted answer, with the old PC record alongside.
        public static Dictionary<string, object> Accepted(ConsentOffer o, ConsentChoice c, string pcKey, Dictionary<string, object> oldPc)
        {
            // A dictionary rather than a string, so it can be written as a line here or nested
            // under "answer" by the elevated copy.
            return new Dictionary<string, object>()
            {
                { "answer", "accepted" }, { "pc", o.Pc }, { "pc_key", pcKey },
                { "connect", c.Connect }, { "checks", c.Checks },
                { "caps", o.Caps.ToArray() }, { "old_pc", oldPc }
            };
        }

        /// <summary>
        /// Uses the offer's own connect and checks and carries no pc_key or old_pc.
        /// </summary>
        public static string AcceptedWiden(ConsentOffer o)
        {
            return Json.Write(new Dictionary<string, object>()
            {
                { "answer", "accepted" }, { "pc", o.Pc },
                { "connect", o.Connect }, { "checks", o.Checks },
                { "caps", o.Caps.ToArray() }
            });
        }
    }
}
