/*
 * Signs the technician client in to the JALDELIA API and starts remote sessions that JALDELIA asks
 * for. Sign-in works by email and password, repeating the request with a 2FA code when the server
 * asks, or by a one-time enrollment token. Both paths run the request through Task.Run, store the
 * returned token as the program key, update technician name and role, refresh the identity, save
 * settings and restore their button in finally. The poll fetches the next launch request, picks a
 * password from the request, a stored credential, the known device or a prompt, and starts a
 * parallel session, with a busy flag stopping overlapping polls.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.Devices;

namespace OblaVan
{
#region Remote form
public sealed partial class RemoteForm : Form
{
// Bedienelemente des Dialogs "JALDELIA API" (OpenJaldeLiaApiSettings), solange er geöffnet ist.
RemoteForm app { get { return this; } }
TextBox email, password, server, key, enrollment;
Button login, enroll, test;

// Wie JaldeLiaPostJson, meldet aber eine verlangte Zwei-Faktor-Anmeldung als JaldeLiaTwoFactorRequiredException.
Dictionary<string, object> JaldeLiaRequest(string script, string action, Dictionary<string, object> body)
{
Dictionary<string, object> result = JaldeLiaPostJson(script, action, body);
// Two-factor is detected either by the error code, compared case-insensitively, or by a true
// needs_2fa flag, and an empty server message falls back to a fixed German prompt.
if (string.Equals(Get(result, "error"), "two_factor_required", StringComparison.OrdinalIgnoreCase) || BoolValue(result, "needs_2fa"))
throw new JaldeLiaTwoFactorRequiredException(string.IsNullOrWhiteSpace(Get(result, "message")) ? "Bitte den aktuellen 2FA-Code eingeben." : Get(result, "message"));
return result;
}

async void Login()
{
// Email needs at least three characters after trimming, and the password only needs to be
// non-empty and is sent untrimmed.
if (email.Text.Trim().Length < 3 || password.Text.Length < 1)
{
app.ShowModernMessage("Anmeldedaten fehlen", "Bitte E-Mail und Passwort eingeben.", true);
return;
}
login.Enabled = false;
login.Text = "Anmeldung …";
try
{
Dictionary<string, object> data = null;
bool twoFactorRequired = false;
try
{
data = await Task.Run(() => app.JaldeLiaRequest("remote-api.php", "local-login", new Dictionary<string, object>
{
{ "email", email.Text.Trim() },
{ "password", password.Text }
}));
}
catch (JaldeLiaTwoFactorRequiredException)
{
// Only the two-factor exception is caught here, so any other failure goes straight to the outer
// catch and its error message.
twoFactorRequired = true;
}
if (twoFactorRequired)
{
string twoFactorCode;
// Cancelling the code prompt ends sign-in quietly, and finally still re-enables the button.
if (!app.PromptJaldeLiaTwoFactorCode(out twoFactorCode))
return;
data = await Task.Run(() => app.JaldeLiaRequest("remote-api.php", "local-login", new Dictionary<string, object>
{
{ "email", email.Text.Trim() },
{ "password", password.Text },
{ "two_factor_code", twoFactorCode }
}));
}
if (data == null)
throw new InvalidOperationException("Die JALDELIA-Anmeldung lieferte keine Antwort.");
// The server URL is taken from the text box only after a successful reply, so a failed sign-in
// leaves the saved URL unchanged.
app.jaldeLiaServerUrl = NormalizeJaldeLiaServer(server.Text);
app.jaldeLiaProgramKey = Get(data, "token");
key.Text = app.jaldeLiaProgramKey;
object userObject;
// User data counts only as a nested dictionary, and an empty name or role keeps the value held
// before.
Dictionary<string, object> user = data.TryGetValue("user", out userObject) ? userObject as Dictionary<string, object> : null;
if (user != null)
{
if (!string.IsNullOrWhiteSpace(Get(user, "name"))) app.technicianName = Get(user, "name");
if (!string.IsNullOrWhiteSpace(Get(user, "role"))) app.jaldeLiaRole = Get(user, "role");
}
await app.RefreshTechnicianIdentityFromJaldeLia();
// The password is cleared before SaveSettings, so only the returned token is persisted.
password.Clear();
app.SaveSettings();
app.ShowModernMessage("Anmeldung gespeichert", "Die persönliche, widerrufbare App-Anmeldung wurde im Windows-Schlüsselspeicher gesichert.", false);
}
catch (Exception ex)
{
app.ShowModernMessage("Anmeldung fehlgeschlagen", app.FriendlyJaldeLiaError(ex), true);
}
finally
{
login.Enabled = true;
login.Text = "Sicher anmelden";
}
}

async void Enroll()
{
enroll.Enabled = false;
enroll.Text = "Einrichten …";
try
{
// device_name carries the current technician name, which the reply's user name may replace below.
Dictionary<string, object> data = await Task.Run(() => app.JaldeLiaRequest("remote-api.php", "enroll", new Dictionary<string, object>
{
{ "enrollment_token", enrollment.Text.Trim() },
{ "device_name", app.technicianName },
{ "platform", "id.zalmerex.example" }
}));
app.jaldeLiaServerUrl = NormalizeJaldeLiaServer(server.Text);
app.jaldeLiaProgramKey = Get(data, "token");
key.Text = app.jaldeLiaProgramKey;
object userObject;
Dictionary<string, object> user = data.TryGetValue("user", out userObject) ? userObject as Dictionary<string, object> : null;
if (user != null)
{
if (!string.IsNullOrWhiteSpace(Get(user, "name"))) app.technicianName = Get(user, "name");
if (!string.IsNullOrWhiteSpace(Get(user, "role"))) app.jaldeLiaRole = Get(user, "role");
}
enrollment.Clear();
await app.RefreshTechnicianIdentityFromJaldeLia();
app.SaveSettings();
app.ShowModernMessage("Gerät eingerichtet", "Dieser Windows-Technikerclient ist nun persönlich angemeldet. Der Einrichtungstoken wurde verbraucht.", false);
}
catch (Exception ex)
{
app.ShowModernMessage("Einrichtung fehlgeschlagen", app.FriendlyJaldeLiaError(ex), true);
}
finally
{
enroll.Enabled = true;
enroll.Text = "Einrichten";
}
}

async void Test()
{
// Tests the values now in the text boxes, which may differ from the saved ones.
await app.TestJaldeLiaApi(server.Text, key.Text, test);
}

async Task PollJaldeLiaLaunchRequest()
{
// Skips the poll while one is running, when the API is not configured, or in support, dedicated or
// closing mode.
if (jaldeLiaLaunchPollBusy || !JaldeLiaApiConfigured() || supportMode || dedicatedTechnicianSession || modernProgramClosing)
return;
jaldeLiaLaunchPollBusy = true;
string failure = null;
try
{
Dictionary<string, object> data = await Task.Run(() => FetchNextLaunch());
object requestObject;
// A missing or non-dictionary request ends quietly, and finally still clears the busy flag.
if (!data.TryGetValue("request", out requestObject) || requestObject == null)
return;
Dictionary<string, object> request = requestObject as Dictionary<string, object>;
if (request == null)
return;
string clientId = NormalizeClientId(Get(request, "pc_id"));
string remotePassword = Get(request, "password");
long ticketId;
// A missing or non-numeric ticket id becomes 0.
if (!long.TryParse(Get(request, "ticket_id"), out ticketId))
ticketId = 0L;
// Targets are reloaded first, so a PC that went offline since the last list is reported as not on
// the relay.
await LoadAvailableTargets();
AvailableTarget target = FindAvailableTarget(clientId);
if (target == null)
{
ShowModernMessage("Fernwartung nicht gestartet", "Der PC aus Ticket " + Get(request, "ticket_no") + " ist derzeit nicht am Relay angemeldet.", true);
return;
}
KnownDevice device = FindKnownDevice(clientId);
bool trustedPassword = false;
bool storedPassword = false;
// With no password and an attended target, the session starts without one and the status says the
// request goes out for confirmation.
if (string.IsNullOrWhiteSpace(remotePassword) && JaldeLiaApiConfigured() && !target.Unattended)
{
status.Text = "Ticket " + Get(request, "ticket_no") + ": Fernwartungsanfrage an " + clientId + " wird zur Bestätigung gesendet.";
}
else if (!string.IsNullOrWhiteSpace(remotePassword))
{
// A password from the request counts as trusted only for an unattended target.
if (target.Unattended) trustedPassword = true;
}
else
{
// Fallback order: database credential, then the known device's saved password, then a prompt, and
// cancelling the prompt aborts.
remotePassword = await LoadJaldeLiaDeviceCredential(clientId, true);
if (!string.IsNullOrWhiteSpace(remotePassword))
{
trustedPassword = true;
storedPassword = true;
status.Text = "Ticket " + Get(request, "ticket_no") + ": Datenbankpasswort für " + clientId + " wird verwendet.";
}
else if (device != null && !string.IsNullOrWhiteSpace(device.Password))
{
remotePassword = device.Password;
trustedPassword = true;
storedPassword = true;
status.Text = "Ticket " + Get(request, "ticket_no") + ": lokal gespeichertes Passwort für " + clientId + " wird verwendet.";
}
else if (!PromptModernPassword("Fernwartung aus Ticket " + Get(request, "ticket_no"), "Passwort für " + clientId, "", true, target.Unattended, out remotePassword, out trustedPassword))
{
return;
}
}
await LaunchParallelTechnicianSession(clientId, remotePassword, target, trustedPassword, storedPassword, ticketId);
}
catch (Exception ex)
{
// The error is kept and shown after finally, so the busy flag is cleared before the status
// changes.
failure = ex.Message;
}
finally
{
jaldeLiaLaunchPollBusy = false;
}
if (failure != null)
status.Text = "JALDELIA-Auftrag konnte nicht abgerufen werden: " + failure;
}
}
#endregion
}
