/*
 * Runs a visit's consent flow, from an offer arriving over the server connection to the final step
 * shown on the view. OnOffer checks the offer and shows one at a time; Answer, called from the
 * window or Scripted, takes the first choice and runs the rest on a background thread. A refusal
 * sends a "once" answer, and an acceptance installs either in this process when already elevated
 * or through an elevated copy over ElevatedLink. Server results of non-accepted lines are counted
 * in the send wrapper and dropped in OnResult; the rest are queued for WaitResult. _lock guards
 * _shown, _answered, _offer and _skip.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Threading;

namespace AdminIN
{
    // The consent box of a visit, in one place: the window and the scripted
    // choices go through the same answers.
    internal sealed class VisitConsent
    {
        private readonly Options _opt;
        private readonly IVisitView _view;
        private readonly Func<string, bool> _send;
        private ConsentOffer _offer;
        private bool _shown;     // an offer is on this screen
        private bool _answered;
        /// <summary>
        /// Set on the consent thread and read from others, hence volatile.
        /// </summary>
        private volatile bool _installed;
        /// <summary>
        /// Counted up in the send wrapper and down in OnResult; the pairing relies on one result
        /// per consent line, in order.
        /// </summary>
        private int _skip;       // results of our own non-accepted lines, to drop

        public bool Installed { get { return _installed; } }

        // One way a consent failure is narrated: the detail, in the log, and
        // the plain sentence the screen ends on.
        private void Fail(string step, string plain, string why)
        {
            _view.ConsentStep("log", step + ": " + Visit.Clean(why ?? ""));
            _view.ConsentStep(step, plain);
        }
        private readonly object _lock = new object();
        private readonly BlockingCollection<IDictionary<string, object>> _results
            = new BlockingCollection<IDictionary<string, object>>();
        private readonly ManualResetEvent _abort = new ManualResetEvent(false);

        public VisitConsent(Options opt, IVisitView view, Func<string, bool> send)
        {
            _opt = opt; _view = view;
            // The check matches the exact text "answer":"accepted", so accepted answers, including
            // a forwarded elevated reply, leave _skip alone and their result is waited for.
            _send = delegate(string line)
            {
                // A consent line that is not an accepted answer gets a result
                // nobody waits for; OnResult drops it.
                if (line.StartsWith("@@consent ", StringComparison.Ordinal)
                    && line.IndexOf("\"answer\":\"accepted\"", StringComparison.Ordinal) < 0)
                {
                    lock (_lock) _skip++;
                }
                return send(line);
            };
        }

        // @@consent offer — from the listening thread, which must not block.
        public void OnOffer(string arg)
        {
            string err, pc;
            // A bad offer is reported on screen even when no failed answer can be sent.
            ConsentOffer o = ConsentOffer.Parse(arg, out err, out pc);
            if (o == null)
            {
                // A bad offer is answered as failed when its pc is readable.
                if (pc != null) _send("@@consent " + ConsentAnswers.Failed(pc, err));
                Fail("failed", "La demande d'accord de Quadeno n'a pas pu s'afficher. / Quadeno's request could not be shown.", err);
                return;
            }
            // A visit has nothing installed, so a widen offer is answered as failed and never
            // shown.
            if (o.Widen)
            {
                _send("@@consent " + ConsentAnswers.Failed(o.Pc, "this is a visit: nothing is installed to widen"));
                Fail("failed", "La demande d'accord de Quadeno n'a pas pu s'afficher. / Quadeno's request could not be shown.", "widen on a visit");
                return;
            }
            // Already installed: there is nothing to offer.
            if (Places.Error == null && ServiceControl.Exists())
            {
                // The installed check runs only when Places reported no error.
                _send("@@consent " + ConsentAnswers.Failed(o.Pc, "already installed"));
                Fail("failed", "La demande d'accord de Quadeno n'a pas pu s'afficher. / Quadeno's request could not be shown.", "already installed");
                return;
            }
            lock (_lock)
            {
                // A repeated offer while one is shown is ignored and gets no answer; Answer's
                // finally clears _shown, so a later offer can show again.
                if (_shown) return;   // a repeated offer: one screen per visit
                _shown = true; _answered = false;
                _offer = o;
            }
            _view.Consent(o, _opt.Elevated);
        }

        // --selftest-choice / "ask": an answer as a button. A null spelling is
        // a spelling no button would produce, and is ignored.
        public void Scripted(string spec)
        {
            ConsentOffer o;
            // Acts only while an offer is shown and unanswered; an unknown spelling gives a null
            // choice and nothing happens.
            lock (_lock) o = _shown && !_answered ? _offer : null;
            if (o == null) return;
            ConsentChoice c = ConsentChoice.Scripted(spec, o);
            if (c != null) Answer(c);
        }

        // @@result — the server's answer to one of our consent lines.
        public void OnResult(string arg)
        {
            // An unparsable result returns before the skip check, so it does not use up a skip.
            IDictionary<string, object> o = Json.Parse(arg);
            if (o == null) return;
            lock (_lock)
            {
                // The result of one of our own non-accepted lines.
                if (_skip > 0) { _skip--; return; }
            }
            _results.Add(o);
        }

        public void Answer(ConsentChoice c)
        {
            ConsentOffer offer;
            lock (_lock)
            {
                if (!_shown || _answered) return;   // twice is not what was asked
                _answered = true;
                offer = _offer;
            }
            // The work runs on its own thread so a window or listener thread is not held; any
            // exception reaches both server and screen as a failure.
            new Thread(delegate()
            {
                try { Run(offer, c); }
                catch (Exception e)
                {
                    // The server is told too, so its offer does not wait for an answer.
                    _send("@@consent " + ConsentAnswers.Failed(offer.Pc, e.Message));
                    Fail("install-failed", "AdminIN n'a pas été installé : une étape n'a pas abouti. / AdminIN was not installed: a step did not work.", e.Message);
                }
                finally
                {
                    // The box goes back to waiting for an offer.
                    lock (_lock) _shown = false;
                }
            }) { IsBackground = true, Name = "consent" }.Start();
        }

        /// <summary>
        /// The event is never reset, so every later WaitResult and abortable link wait also returns
        /// at once.
        /// </summary>
        public void Abort() { _abort.Set(); }   // the visitor walked away

        private void Run(ConsentOffer offer, ConsentChoice c)
        {
            // A refusal awaits no result; its result is dropped through _skip.
            if (!c.Accept)
            {
                _send("@@consent " + ConsentAnswers.Once(offer.Pc, c.Why));
                _view.ConsentStep("once", "D'accord : AdminIN sert seulement aujourd'hui. / All right: AdminIN is for today only.");
                return;
            }
            if (_opt.Elevated) LocalInstall(offer, c);
            else LinkedInstall(offer, c);
        }

        // Waits for the server's answer to our line without stalling a close.
        private IDictionary<string, object> WaitResult(int ms)
        {
            // Polls every 250 ms so Abort ends the wait; null means timeout or abort. 900000 ms is
            // 15 minutes.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < deadline)
            {
                IDictionary<string, object> o;
                if (_results.TryTake(out o, 250)) return o;
                if (_abort.WaitOne(0)) return null;
            }
            return null;
        }

        private static string ResultError(IDictionary<string, object> r)
        {
            // A missing reply reads "no answer", a reply without an error field reads "refused".
            return r == null ? "no answer" : (Json.Str(r, "error") ?? "refused");
        }

        private InstallRequest Request(ConsentOffer offer, ConsentChoice c, string key)
        {
            return new InstallRequest
            {
                Pc = offer.Pc, Key = key, Base = _opt.Base, Caps = offer.Caps,
                Connect = c.Connect, Checks = c.Checks,
                AcceptedBy = Environment.UserDomainName + "\\" + Environment.UserName
            };
        }

        // Already elevated: the visit installs by itself.
        private void LocalInstall(ConsentOffer offer, ConsentChoice c)
        {
            _view.ConsentStep("installing", "Installation d'AdminIN… / Installing AdminIN…");
            // No stale result may describe this installation.
            IDictionary<string, object> stale;
            // Drained before sending, so the next result answers this accepted line.
            while (_results.TryTake(out stale)) { }
            // The server must accept the new key with the old PC record before anything is
            // installed.
            string key = PcKey.New();
            _send("@@consent " + Json.Write(ConsentAnswers.Accepted(offer, c, key, OldPc.Read())));
            IDictionary<string, object> reply = WaitResult(900000);
            if (reply == null || Json.Bool(reply, "ok") != true)
            {
                Fail("result-failed", "Le serveur de Quadeno n'a pas pris la réponse : rien n'est installé. / Quadeno's server did not take the answer: nothing is installed.", ResultError(reply));
                return;
            }

            // When a tray event name was given, Install gets false as its last argument and the
            // first process is signalled through that event afterwards.
            bool tray = !string.IsNullOrEmpty(_opt.TrayEvent);
            string err = Installer.Install(Request(offer, c, key),
                delegate(string l) { _view.ConsentStep("log", l); }, !tray);
            if (err != null)
            {
                _send("@@consent " + ConsentAnswers.Failed(offer.Pc, err));
                Fail("install-failed", "AdminIN n'a pas été installé : une étape n'a pas abouti. / AdminIN was not installed: a step did not work.", err);
                return;
            }
            _installed = true;
            _view.ConsentStep("installed", "AdminIN est installé : son icône est près de l'horloge (sous la flèche ^ si elle est cachée). / AdminIN is installed: its icon is near the clock (under the ^ arrow if it is hidden).");
            if (tray)
            {
                try
                {
                    // If the event can no longer be opened, the catch keeps that silent; the
                    // install still counts.
                    using (System.Threading.EventWaitHandle ev =
                        System.Threading.EventWaitHandle.OpenExisting("Local\\" + _opt.TrayEvent,
                            EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize))
                        ev.Set();
                    _view.ConsentStep("tray", "tray asked of the first process");
                }
                catch { }
            }
        }

        // The usual case: an elevated copy does the install and talks to
        // this one over the link.
        private void LinkedInstall(ConsentOffer offer, ConsentChoice c)
        {
            // Order: make the pipe, launch through UAC, accept the child, send the request, relay
            // the child's answer to the server, pass the server's verdict back, then await the
            // child's install report.
            _view.ConsentStep("uac", "Windows va demander l'accord d'un administrateur : cliquez Oui (ou entrez son mot de passe). / Windows will ask for an administrator's approval: click Yes (or enter their password).");
            ElevatedLink link;
            try
            {
                link = ElevatedLink.Create();
            }
            catch (Exception e)
            {
                _send("@@consent " + ConsentAnswers.Failed(offer.Pc, "link: " + e.Message));
                Fail("install-failed", "AdminIN n'a pas été installé : une étape n'a pas abouti. / AdminIN was not installed: a step did not work.", "link: " + e.Message);
                return;
            }
            using (link)
            {
                bool refused;
                // refused is true only when the UAC prompt was declined; that is taken as a "once"
                // choice, while any other launch failure is a failed install.
                if (!link.Launch(_opt.ExePath, out refused))
                {
                    // A copy that could not start for another reason than the visitor's no is a
                    // failed install, not a choice.
                    if (!refused)
                    {
                        _send("@@consent " + ConsentAnswers.Failed(offer.Pc, "the elevated AdminIN did not start"));
                        Fail("install-failed", "AdminIN n'a pas été installé : une étape n'a pas abouti. / AdminIN was not installed: a step did not work.", "the elevated AdminIN did not start");
                        return;
                    }
                    // UAC never answered yes: for today only.
                    _send("@@consent " + ConsentAnswers.Once(offer.Pc, "uac"));
                    _view.ConsentStep("uac-refused", "Sans cet accord, AdminIN n'est pas installé : il sert seulement aujourd'hui. / Without that approval, AdminIN is not installed: it is for today only.");
                    return;
                }
                // The child has 60 seconds to connect.
                if (!link.Accept(60000))
                {
                    _send("@@consent " + ConsentAnswers.Failed(offer.Pc, "the elevated AdminIN did not answer"));
                    Fail("install-failed", "AdminIN n'a pas été installé : une étape n'a pas abouti. / AdminIN was not installed: a step did not work.", "the elevated AdminIN did not answer");
                    return;
                }
                // The elevated side rebuilds the offer with ConsentOffer.From and rejects widen,
                // an unknown connect, missing checks or a base that Program.AllowedBase refuses.
                var request = new Dictionary<string, object>()
                {
                    { "offer", offer.ToDict() }, { "connect", c.Connect },
                    { "checks", c.Checks }, { "base", _opt.Base },
                    { "accepted_by", Environment.UserDomainName + "\\" + Environment.UserName }
                };
                link.Send(request);
                // The child's accepted answer comes nested under "answer"; a missing pc_key
                // becomes "" so the key check sees a string rather than null.
                IDictionary<string, object> reply = Json.Obj(link.Receive(60000, _abort), "answer");
                string key = reply == null ? null : (Json.Str(reply, "pc_key") ?? "");
                if (reply == null || Json.Str(reply, "answer") != "accepted" || !PcKey.Valid.IsMatch(key))
                {
                    _send("@@consent " + ConsentAnswers.Failed(offer.Pc, "the elevated AdminIN made no key"));
                    Fail("install-failed", "AdminIN n'a pas été installé : une étape n'a pas abouti. / AdminIN was not installed: a step did not work.", "the elevated AdminIN made no key");
                    return;
                }
                // Forward the elevated copy's answer before the install.
                IDictionary<string, object> stale;
                // Drained first, then the child's reply is forwarded as is; its "accepted" text
                // keeps _skip unchanged, so its result is the one awaited.
                while (_results.TryTake(out stale)) { }
                _send("@@consent " + Json.Write(reply));
                _view.ConsentStep("sent", "Installation d'AdminIN… / Installing AdminIN…");
                IDictionary<string, object> r = WaitResult(900000);
                bool accepted = r != null && Json.Bool(r, "ok") == true;
                // The server's verdict goes back to the child either way; on a refusal the child
                // returns without installing.
                link.Send(new Dictionary<string, object>()
                    { { "result", new Dictionary<string, object> { { "ok", accepted }, { "error", accepted ? "" : ResultError(r) } } } });
                if (!accepted)
                {
                    Fail("result-failed", "Le serveur de Quadeno n'a pas pris la réponse : rien n'est installé. / Quadeno's server did not take the answer: nothing is installed.", ResultError(r));
                    return;
                }
                // No abort handle: once the server has accepted, the visitor leaving does not cut
                // the five-minute wait for the install report.
                IDictionary<string, object> fin = link.Receive(300000, null);
                if (fin == null || Json.Bool(fin, "installed") != true)
                {
                    string e = fin == null ? "the elevated AdminIN stopped" : (Json.Str(fin, "error") ?? "failed");
                    _send("@@consent " + ConsentAnswers.Failed(offer.Pc, e));
                    Fail("install-failed", "AdminIN n'a pas été installé : une étape n'a pas abouti. / AdminIN was not installed: a step did not work.", e);
                    return;
                }
            }
            // Reached only after a reported install; the using block has already closed the link.
            _installed = true;
            _view.ConsentStep("installed", "AdminIN est installé : son icône est près de l'horloge (sous la flèche ^ si elle est cachée). / AdminIN is installed: its icon is near the clock (under the ^ arrow if it is hidden).");
            if (TrayStarter.FromFirstProcess()) _view.ConsentStep("tray", "tray started");
        }

        // The elevated copy's side of the link: it takes the visit's offer and
        // choice, makes the key, waits for the server's result and installs.
        // A widen offer is refused.
        public static int ElevatedInstall(string name)
        {
            // Exit codes: 2 for a bad name, a Places error or a bad request, 3 when the link
            // fails, 0 when installed or when the server refused, 1 when the install failed.
            if (!Regex.IsMatch(name ?? "", "^AdminIN-link-[0-9a-f]{32}$")) return 2;
            if (Places.Error != null) return 2;

            NamedPipeClientStream pipe;
            string err;
            LineChannel ch = ElevatedLink.Connect(name, out pipe, out err);
            if (ch == null) return 3;
            using (pipe)
            {
                BlockingCollection<IDictionary<string, object>> queue =
                    new BlockingCollection<IDictionary<string, object>>();
                // Same reading loop as ReadLoop on the visit's side: unparsable lines are skipped
                // and the queue completes when the pipe ends.
                new Thread(delegate()
                {
                    try
                    {
                        string l;
                        while ((l = ch.ReadLine()) != null)
                        {
                            IDictionary<string, object> o = Json.Parse(l);
                            if (o != null) queue.Add(o);
                        }
                    }
                    catch { }
                    queue.CompleteAdding();
                }) { IsBackground = true }.Start();
                Func<int, IDictionary<string, object>> receive = delegate(int ms)
                {
                    try
                    {
                        IDictionary<string, object> o;
                        return queue.TryTake(out o, ms) ? o : null;
                    }
                    catch { return null; }
                };

                IDictionary<string, object> m = receive(60000);
                string why;
                ConsentOffer offer = ConsentOffer.From(Json.Obj(m, "offer"), out why);
                // Null when the base is not allowed, which rejects the whole request.
                string baseUrl = Program.AllowedBase(Json.Str(m, "base") ?? "");
                string connect = Json.Str(m, "connect");
                bool? checks = Json.Bool(m, "checks");
                if (offer == null || offer.Widen || baseUrl == null
                    || (connect != "background" && connect != "ask") || checks == null)
                    return 2;
                var choice = new ConsentChoice { Accept = true, Connect = connect, Checks = checks.Value };

                // The key is made in this elevated process and sent under "answer" for the visit
                // to forward to the server.
                string key = PcKey.New();
                ch.Write(new Dictionary<string, object>()
                    { { "answer", ConsentAnswers.Accepted(offer, choice, key, OldPc.Read()) } });
                // 20 minutes, longer than the visit's 15-minute result wait, so a timed-out visit
                // can still send ok false before this gives up.
                IDictionary<string, object> result = Json.Obj(receive(1200000), "result");
                bool accepted = result != null && Json.Bool(result, "ok") == true;
                if (!accepted) return 0;   // nothing installed; the link already said so

                // The account name comes from the visit and is cleaned before the installer stores
                // it.
                string acceptedBy = Visit.Clean(Json.Str(m, "accepted_by") ?? "");
                string failed = Installer.Install(new InstallRequest
                {
                    Pc = offer.Pc, Key = key, Base = baseUrl, Caps = offer.Caps,
                    Connect = choice.Connect, Checks = choice.Checks, AcceptedBy = acceptedBy
                }, null, false);
                ch.Write(new Dictionary<string, object>()
                    { { "installed", failed == null }, { "error", failed ?? "" } });
                Thread.Sleep(300);   // let the final reply cross before the read end closes
                return failed == null ? 0 : 1;
            }
        }
    }
}
