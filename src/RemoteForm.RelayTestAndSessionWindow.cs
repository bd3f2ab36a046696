using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace OblaVan
{
  public sealed partial class RemoteForm : Form
  {
    /// <summary>
    /// Disables the clicked button and swaps its caption while CheckRelayAddress runs, so the test
    /// cannot be started twice. Any exception, including a malformed address rejected by the Uri
    /// constructor, goes to ShowRelayFailureModal.
    /// </summary>
    async Task TestRelayAddress(string address, bool technicianTest, Button button)
    {
      button.Enabled = false;
      // The caption is saved before the change so the finally block can restore it whether the
      // check succeeds or throws.
      string oldText = button.Text;
      button.Text = "Prüfe...";
      try
      {
        string technicianText = await CheckRelayAddress(address, technicianTest);
        MessageBox.Show(
          "Der Relay-Endpunkt ist erreichbar, TLS wurde geprüft und das Fernwartungsprotokoll akzeptiert." + technicianText,
          "Relay-Test erfolgreich",
          MessageBoxButtons.OK,
          MessageBoxIcon.Information);
      }
      catch (Exception ex)
      {
        ShowRelayFailureModal("Relay-Test fehlgeschlagen", ex.Message ?? "Unbekannter Fehler");
      }
      finally
      {
        button.Enabled = true;
        button.Text = oldText;
        // Recomputes the start, stop and refresh states from the current connection flags, because
        // this button's Enabled was forced back to true regardless of them.
        UpdateTechnicianButtons();
      }
    }

    // Relay-Adresse, TLS, Fernwartungsprotokoll und beim Techniker-Test den persönlichen JALDELIA-Zugang prüfen;
    // liefert den Zusatztext des Techniker-Tests, Fehler als Ausnahme.
    async Task<string> CheckRelayAddress(string address, bool technicianTest)
    {
      // The Uri constructor throws on malformed text; that exception reaches the caller's error
      // dialog unchanged.
      Uri uri = new Uri(address);
      if (uri.Scheme != "wss" && uri.Scheme != "ws")
        throw new ArgumentException("Die Relay-Adresse muss mit wss:// oder ws:// beginnen.");
      // Trailing slashes are removed first, so a path ending in "/ws/" passes while "/wss" or
      // "/ws/x" is rejected; case is ignored.
      if (!uri.AbsolutePath.TrimEnd('/').EndsWith("/ws", StringComparison.OrdinalIgnoreCase))
        throw new ArgumentException("Die Relay-Adresse muss auf /ws enden.");

      // The TLS check runs on a pool thread so the UI stays responsive, and it must pass before
      // any WebSocket is opened.
      await Task.Run(() => JaldeLiaWebSocket.CheckTlsProfile(address));
      // The probe connects in the host role with fixed test values. It only proves that the relay
      // accepts a handshake with ProtocolProgram, and it is disposed right after connecting.
      Uri probeUri = new Uri(JaldeLiaWebSocket.BuildRelayUrl(address, "host", "VERBINDUNGTEST", "relaytest"));
      using (JaldeLiaWebSocket probe = new JaldeLiaWebSocket(JaldeLiaWebSocket.ProtocolProgram))
        await probe.ConnectAsync(probeUri, CancellationToken.None);

      string technicianText = "";
      if (technicianTest)
      {
        string password;
        // The identity is refreshed first because the API configuration and the program key are
        // checked only afterwards.
        await RefreshTechnicianIdentityFromJaldeLia();
        if (!JaldeLiaApiConfigured() || string.IsNullOrWhiteSpace(jaldeLiaProgramKey))
          throw new InvalidOperationException("Es ist kein persönlicher JaldeLia-Login vorhanden. Bitte zuerst mit dem Benutzerkonto anmelden.");
        // An authenticated call. JaldeLiaRequest turns HTTP errors into InvalidOperationException,
        // which aborts the test with that message.
        HttpResponse accessResponse = await JaldeLiaRequest("POST", "api/remote_access.php?action=connect-details", new
        {
          device_uid = technicianDeviceId,
          program_key = jaldeLiaProgramKey
        }, true);
        // Only a data.password field in the JSON answer counts as remote access being granted. A
        // missing Json (non-JSON body), a missing data field or a missing password all throw the
        // same "not enabled" error.
        if (accessResponse.Json != null
          && accessResponse.Json.Has("data")
          && accessResponse.Json["data"].Has("password"))
          password = NodeText(accessResponse.Json["data"]["password"]);
        else
          throw new InvalidOperationException(
            "Ihr JALDELIA-Benutzerkonto wurde nicht für Fernwartung freigeschaltet. " +
            "Die Anmeldung allein reicht nicht aus.");

        string relayDeviceId = null;
        string registrationInfo = null;
        // TryRegisterRelayDevice blocks on its WebSocket calls, so it is wrapped in Task.Run. Its
        // failure does not throw; it only switches the returned text to a hint carrying the
        // relay's message.
        bool deviceRegistered = await Task.Run(() => TryRegisterRelayDevice(address, out relayDeviceId, out registrationInfo));
        technicianText = deviceRegistered
          ? "\r\nTechniker-Test: persönlicher Zugang des Benutzers erfolgreich geprüft; Techniker-PC registriert."
          : "\r\n\r\nJALDELIA-API-Zugang und Relay-Endpunkt sind erreichbar.\r\nHinweis: Relay-Registrierung: " + JaldeLiaWebSocket.UserFriendlyMessage(registrationInfo);
      }
      // Empty for the plain relay test, so the success dialog then shows only its fixed sentence.
      return technicianText;
    }

    async Task<HttpResponse> JaldeLiaRequest(string method, string pathWithQuery, object body, bool authenticated)
    {
      // The URL is the normalized server URL, one slash and the path with leading slashes removed.
      // So "api/x" and "/api/x" give the same address, and a null path gives the server URL plus a
      // slash.
      Uri address = new Uri(NormalizeJaldeLiaServer(jaldeLiaServerUrl) + "/" + (pathWithQuery ?? "").TrimStart('/'));
      // Authenticated calls use the preconfigured client from CreateJaldeLiaWebClient; anonymous
      // calls use a plain client.
      using (JaldeLiaWebClient client = authenticated ? CreateJaldeLiaWebClient() : new JaldeLiaWebClient())
      {
        client.Encoding = Encoding.UTF8;
        client.Headers[HttpRequestHeader.Accept] = "application/json";
        HttpResponse response = new HttpResponse();
        try
        {
          // GET downloads the body. Every other method uploads the serialized body, which is an
          // empty JSON object when body is null.
          if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
            response.Body = await client.DownloadStringTaskAsync(address);
          else
          {
            client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
            response.Body = await client.UploadStringTaskAsync(address, method, json.Serialize(body ?? new Dictionary<string, object>()));
          }
        }
        catch (WebException exception)
        {
          // Only WebException is translated; the error text read from the response is passed along
          // to JaldeLiaFriendlyError.
          throw new InvalidOperationException(JaldeLiaFriendlyError(exception, ReadJaldeLiaWebError(exception)));
        }
        try
        {
          // A null body is parsed as an empty string. An ArgumentException from the parser leaves
          // Json null while Body keeps the raw text, so callers must check Json before using it.
          response.Json = new JsonNode(json.DeserializeObject(response.Body ?? ""));
        }
        catch (ArgumentException)
        {
          response.Json = null;
        }
        return response;
      }
    }

    static string NodeText(JsonNode node)
    {
      // Returns "" for a missing node or a null value. Other values are formatted with the
      // invariant culture, so 1.5 becomes "1.5" regardless of local settings.
      return node == null || node.Value == null ? "" : Convert.ToString(node.Value, CultureInfo.InvariantCulture);
    }

    // Meldet diesen Techniker-PC mit seiner eigenen ID beim Relay an (einmalige Anfrage wie bei
    // SendServiceMonitorRelayRequest); das Relay bestätigt mit "register-device-result".
    bool TryRegisterRelayDevice(string relayAddress, out string relayDeviceId, out string info)
    {
      // Both outputs are set first so every early return and the catch leave defined values.
      relayDeviceId = null;
      info = "";
      try
      {
        // One 15-second token covers connecting, sending and every receive, so the whole exchange
        // is bounded by that time.
        using (JaldeLiaWebSocket registration = new JaldeLiaWebSocket())
        using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
        {
          // The caller in CheckRelayAddress runs this method through Task.Run, so blocking here
          // does not freeze the UI.
          registration.ConnectAsync(new Uri(relayAddress), timeout.Token).GetAwaiter().GetResult();
          Dictionary<string, object> request = new Dictionary<string, object>
          {
            { "type", "register-device" },
            { "role", "technician" },
            { "deviceId", technicianDeviceId },
            { "deviceName", Environment.MachineName },
            { "apiToken", jaldeLiaProgramKey },
            { "companyHash", technicianCompanyHash },
            { "supporterId", technicianSupporterId },
            { "clientVersion", JaldeLiaVersion }
          };
          byte[] data = Encoding.UTF8.GetBytes(json.Serialize(request));
          registration.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, timeout.Token).GetAwaiter().GetResult();
          // A reply may arrive in several frames. Each chunk of up to 4096 bytes is appended until
          // EndOfMessage, so answers longer than the buffer are kept whole.
          byte[] buffer = new byte[4096];
          using (MemoryStream output = new MemoryStream())
          {
            while (true)
            {
              WebSocketReceiveResult result = registration.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token).GetAwaiter().GetResult();
              // A close frame instead of an answer ends the registration as failed, using the
              // relay's close description when it sent one.
              if (result.MessageType == WebSocketMessageType.Close)
              {
                info = string.IsNullOrWhiteSpace(result.CloseStatusDescription)
                  ? "Das Relay hat die Registrierung ohne Antwort beendet."
                  : result.CloseStatusDescription;
                return false;
              }
              output.Write(buffer, 0, result.Count);
              if (result.EndOfMessage)
                break;
            }
            // The assembled bytes are decoded as UTF-8 JSON; a malformed answer throws into the
            // catch, which returns false with the parser message.
            Dictionary<string, object> answer = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(output.ToArray()));
            // The message is read before the checks so that a rejection still reports the relay's
            // reason to the caller.
            info = Get(answer, "message");
            // Success needs both the expected type and a true ok value; for example
            // {"type":"register-device-result","ok":false} returns false.
            if (Get(answer, "type") != "register-device-result" || !BoolValue(answer, "ok"))
              return false;
            relayDeviceId = Get(answer, "deviceId");
            return true;
          }
        }
      }
      catch (Exception ex)
      {
        // Timeouts, connect errors and parse errors all end here, and only their message is kept.
        info = ex.Message;
        return false;
      }
    }

    void UpdateTechnicianButtons()
    {
      // In support mode these technician controls are left untouched.
      if (supportMode)
        return;
      // Start is allowed only when the form is neither connected nor in the middle of an attempt;
      // refreshing targets is blocked while connected.
      start.Enabled = !connected && !connectionAttemptInProgress;
      stop.Enabled = connected;
      refreshTargets.Enabled = !connected;
      technicianIdentity.Text = TechnicianIdentityText();
    }

    /// <summary>
    /// The first matching rule wins; rules are tested on a lower-cased copy, and the unchanged text
    /// is returned when none matches. A null input becomes a generic text. For example, "(401)
    /// Unauthorized" skips the login and 404 rules and maps to the rejection message. The order
    /// also makes the specific SSPI/Schannel check run before the broader certificate/SSL/TLS rule.
    /// </summary>
    string FriendlyRelayError(string raw)
    {
      string original = raw ?? "Unbekannter Fehler";
      string value = original.ToLowerInvariant();
      if (value.Contains("app-anmeldung") || value.Contains("login required"))
        return "Für die Techniker-Fernwartung ist ein persönlicher, aktiver JALDELIA-App-Zugang erforderlich.";
      if (value.Contains("404"))
        return "Der WebSocket-Pfad wurde nicht gefunden. Für den Plesk-Relay muss die Adresse auf /ws enden.";
      if (value.Contains("401") || value.Contains("403") || value.Contains("unauthorized"))
        return "Der Relay hat die Anmeldung abgelehnt. Technikerschlüssel oder Berechtigung prüfen.";
      if (value.Contains("platformnotsupported")
        || value.Contains("betriebssystem nicht unterstützt"))
        return JaldeLiaWebSocket.UnsupportedWindowsMessage();
      if (value.Contains("sspi")
        || value.Contains("schannel")
        || value.Contains("0x800903")
        || value.Contains("0x80090331"))
        return "Windows konnte die sichere TLS-Verbindung nicht herstellen. Windows-Updates, Systemzeit, Zertifikatskette und Schannel-Einstellungen prüfen.";
      if (value.Contains("certificate") || value.Contains("zertifikat") || value.Contains("ssl") || value.Contains("tls"))
        return "TLS-/Zertifikatsfehler. Zertifikat und vollständige Zertifikatskette von remote.relay-service.example prüfen.";
      // Needs "name" together with "resolve" or "host", so a message that only contains "host"
      // falls through to the later rules.
      if (value.Contains("name") && (value.Contains("resolve") || value.Contains("host")))
        return "Der Servername konnte nicht aufgelöst werden. DNS und Internetverbindung prüfen.";
      if (value.Contains("timed out") || value.Contains("timeout") || value.Contains("abgebrochen"))
        return "Zeitüberschreitung. Server, Firewall oder WebSocket-Weiterleitung antwortet nicht.";
      if (value.Contains("wrong pin") || value.Contains("password"))
        return "PC-Passwort/PIN wurde abgelehnt oder der Ziel-PC ist nicht mehr unter dieser ID angemeldet.";
      if (value.Contains("support company") || value.Contains("supporter not allowed"))
        return "Der Ziel-PC erlaubt diese Support-Firma bzw. Supporter-ID nicht.";
      if (value.Contains("101"))
        return "Der Server hat den WebSocket-Upgrade nicht korrekt beantwortet.";
      return original;
    }

    void ShowRelayFailureModal(string titleValue, string technical)
    {
      // The flag stops a second failure dialog from opening while one is shown; failures reported
      // in the meantime are dropped, not queued.
      if (relayFailureDialogOpen)
        return;

      relayFailureDialogOpen = true;
      // The friendly reason is computed once and reused for the label and for the clipboard text.
      string reason = FriendlyRelayError(technical);
      try
      {
        using (Form dialog = ModernDialog(titleValue, new Size(640, 390)))
        using (TextBox details = new TextBox())
        {
          dialog.Controls.Add(ModernDialogTitle(titleValue));
          Label reasonLabel = new Label
          {
            Text = reason,
            Location = new Point(22, 66),
            Size = new Size(590, 58),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = ModernRed
          };
          dialog.Controls.Add(reasonLabel);

          Label relayLabel = new Label
          {
            Text = "Relay: " + relay.Text.Trim() + "\r\nErwartetes Protokoll: JALDELIA Relay 4 / WebSocket",
            Location = new Point(22, 128),
            Size = new Size(590, 42),
            ForeColor = ModernDark
          };
          dialog.Controls.Add(relayLabel);

          details.Text = technical ?? "";
          details.Location = new Point(22, 184);
          details.Size = new Size(590, 105);
          details.Multiline = true;
          details.ReadOnly = true;
          details.ScrollBars = ScrollBars.Vertical;
          dialog.Controls.Add(details);

          Button copyButton = ModernSecondaryButton("Protokoll kopieren", 22, 326, 145);
          Button closeButton = ModernPrimaryButton("OK", 492, 326, 120);
          dialog.Controls.Add(copyButton);
          dialog.Controls.Add(closeButton);
          // Clipboard access can throw when another process holds the clipboard; the empty catch
          // keeps the dialog open in that case.
          copyButton.Click += delegate
          {
            try
            {
              Clipboard.SetText("JALDELIA Verbindungsfehler\r\nRelay: " + relay.Text.Trim() + "\r\nGrund: " + reason + "\r\nTechnisch: " + technical);
            }
            catch {}
          };
          closeButton.DialogResult = DialogResult.OK;
          dialog.AcceptButton = closeButton;
          // Modal: execution stays here until the user closes the dialog.
          dialog.ShowDialog(this);
        }
      }
      finally
      {
        // Reset in finally so an exception while building the dialog cannot block every later
        // failure dialog.
        relayFailureDialogOpen = false;
      }
    }

    async Task HandleSupportConnectionFailure(string technical)
    {
      // Only a host running in support mode recovers here; every other mode ignores the failure.
      if (!isHost || !supportMode)
        return;

      // supportFailureHandling stays true while the delay or the dialog is pending, and it is
      // cleared just before StartSession.
      supportFailureHandling = true;
      relayUrl = "";
      connectionAttemptInProgress = false;
      hostTelemetryTimer.Stop();
      // Both the data and the control cancellation sources are signalled so the failed relay's
      // work stops before a new session starts.
      CancelCurrentRelay();
      UpdateSupportModeState(false, "Verbindung zum Relay nicht möglich.");

      // Selbstheilung: die ersten Fehlversuche werden ohne Rückfrage wiederholt (supportConsecutiveFailures
      // wird nach einer erfolgreichen Anmeldung in OnModernRelayConnected zurückgesetzt).
      supportConsecutiveFailures++;
      // After the increment, the first and second failures (counter 1 and 2) wait 5 seconds and
      // retry silently, and the third (counter 3) shows the dialog. The counter is not lowered in
      // this method, so after a manual retry every further failure goes straight to the dialog.
      if (supportConsecutiveFailures < 3)
      {
        await Task.Delay(5000);
        lastRelayAttempt = DateTime.UtcNow;
        supportFailureHandling = false;
        // The restart is skipped if the program began closing or a connection came up during the
        // delay.
        if (!modernProgramClosing && !connected)
          await StartSession().ConfigureAwait(true);
        return;
      }

      // The dialog blocks, so no other attempt starts while it is open.
      DialogResult decision = ShowSupportConnectionFailureModal(technical);
      // Abort comes from the exit button or Escape. It saves settings, releases a Tailscale
      // connection this program raised, and sets modernProgramClosing before Close.
      if (decision == DialogResult.Abort)
      {
        SaveSettings();
        ReleaseOptionalTailscale();
        modernProgramClosing = true;
        Close();
        return;
      }

      // Any other result, including Retry or closing the dialog from its title bar, starts a new
      // attempt.
      lastRelayAttempt = DateTime.UtcNow;
      supportFailureHandling = false;
      await StartSession().ConfigureAwait(true);
    }

    // Stand der zuletzt gescheiterten Relay-Verbindung des Support-Clients (HandleSupportConnectionFailure).
    string relayUrl = "";
    /// <summary>
    /// Stamped just before every restart in HandleSupportConnectionFailure; it stays
    /// DateTime.MinValue until the first retry.
    /// </summary>
    DateTime lastRelayAttempt = DateTime.MinValue;

    /// <summary>
    /// Either source may be null when no session was started; null ones are skipped.
    /// </summary>
    void CancelCurrentRelay()
    {
      if (cancel != null)
        cancel.Cancel();
      if (controlCancel != null)
        controlCancel.Cancel();
    }

    /// <summary>
    /// Returns Retry from the primary button (also Enter) and Abort from the exit button (also
    /// Escape). The caller treats only Abort as quitting.
    /// </summary>
    DialogResult ShowSupportConnectionFailureModal(string technical)
    {
      string reason = FriendlyRelayError(technical);
      using (Form dialog = ModernDialog("JALDELIA Verbindungsfehler", new Size(680, 430)))
      using (TextBox details = new TextBox())
      {
        dialog.Controls.Add(ModernDialogTitle("Verbindung zum Relay nicht möglich"));
        dialog.Controls.Add(new Label
        {
          Text = reason,
          Location = new Point(22, 66),
          Size = new Size(630, 58),
          Font = new Font("Segoe UI", 9f, FontStyle.Bold),
          ForeColor = ModernRed
        });
        dialog.Controls.Add(new Label
        {
          Text = "Die automatische Selbstheilung wurde nach drei Versuchen angehalten. Solange dieses Fenster geöffnet ist, startet kein weiterer Verbindungsversuch.",
          Location = new Point(22, 128),
          Size = new Size(630, 45),
          ForeColor = ModernDark
        });
        // The relay address is put before the technical text so that anything copied from the text
        // box names the endpoint.
        details.Text = "Relay: " + relay.Text.Trim() + "\r\n\r\n" + (technical ?? "");
        details.Location = new Point(22, 184);
        details.Size = new Size(630, 120);
        details.Multiline = true;
        details.ReadOnly = true;
        details.ScrollBars = ScrollBars.Vertical;
        dialog.Controls.Add(details);

        Button copy = ModernSecondaryButton("Protokoll kopieren", 22, 352, 145);
        Button exit = ModernSecondaryButton("Beenden", 418, 352, 100);
        Button retry = ModernPrimaryButton("Erneut versuchen", 528, 352, 124);
        copy.Click += delegate
        {
          try
          {
            Clipboard.SetText("JALDELIA Verbindungsfehler\r\nRelay: " + relay.Text.Trim() + "\r\nGrund: " + reason + "\r\nTechnisch: " + technical);
          }
          catch {}
        };
        exit.DialogResult = DialogResult.Abort;
        retry.DialogResult = DialogResult.Retry;
        dialog.Controls.Add(copy);
        dialog.Controls.Add(exit);
        dialog.Controls.Add(retry);
        dialog.AcceptButton = retry;
        dialog.CancelButton = exit;
        return dialog.ShowDialog(this);
      }
    }

    /// <summary>
    /// Runs only outside support mode and only when the option is on. An existing Tailscale IPv4
    /// address or a missing executable ends the method without any dialog.
    /// </summary>
    async Task EnsureOptionalTailscale()
    {
      if (supportMode || !tailscaleEnabled)
        return;
      if (GetTailscaleIpv4().Length > 0)
        return;

      string exe = FindTailscale();
      if (exe.Length == 0)
        return;

      status.Text = "Verbinde optionales Tailscale-APN…";
      // First a silent "up". If it yields an address, the connection is marked as raised by this
      // program, which lets ReleaseOptionalTailscale take it down later.
      await RunTailscale(exe, "up --accept-routes");
      if (GetTailscaleIpv4().Length > 0)
      {
        tailscaleConnectedByJaldeLia = true;
        ShowSupportActivity("Optionales Tailscale-APN aktiv: " + GetTailscaleIpv4());
        UpdateTailscaleConnectionNotice();
        return;
      }

      string login = "";
      // The login URL is cut out of the status JSON by plain text search: the text after
      // "AuthURL":" up to the next quote, with escaped "\/" turned into "/". If the marker or the
      // closing quote is missing, login stays empty and the login loop below is skipped.
      string output = await RunTailscale("status --json", true);
      const string marker = "\"AuthURL\":\"";
      int start = output.IndexOf(marker, StringComparison.Ordinal);
      if (start >= 0)
      {
        start += marker.Length;
        int end = output.IndexOf("\"", start, StringComparison.Ordinal);
        if (end > start) login = output.Substring(start, end - start).Replace("\\/", "/");
      }

      DialogResult choice = ShowModernChoice(
        "Optional: Tailscale-APN aktivieren",
        "Für einzelne Netzwerkgeräte kann ein privater Tailscale-APN hergestellt werden.\r\n\r\nIst diese Funktion nicht freigeschaltet oder möchten Sie nur die Remote-Sitzung an einem PC verwenden, wählen Sie „Nur Remote-Sitzung“. JALDELIA bleibt verbunden; ein NETZ-freigegebener PC wird dabei trotzdem nicht als Tailscale-Subnetz-Router veröffentlicht.",
        "Jetzt mit Tailscale anmelden",
        "Nur Remote-Sitzung");
      // Only Yes proceeds; ShowModernChoice reports every other outcome as No.
      if (choice == DialogResult.Yes)
      {
        status.Text = "Optionaler Tailscale-APN wird vorbereitet…";
        await RunTailscale("up --accept-routes");
        if (GetTailscaleIpv4().Length > 0)
        {
          tailscaleConnectedByJaldeLia = true;
          UpdateTailscaleConnectionNotice();
          return;
        }
        if (login.Length > 0)
        {
          DialogResult login_result = DialogResult.Yes;
          // Each round opens the login page and then waits for the user. The second button leaves
          // the loop; otherwise "up" is retried, and a new address ends the method.
          while (login_result == DialogResult.Yes)
          {
            Process.Start(login);
            login_result = ShowModernChoice(
              "Tailscale-Anmeldung abschließen",
              "Bitte schließen Sie im geöffneten Tailscale-Fenster die Anmeldung ab. Danach wird der JALDELIA-APN automatisch aktiv.",
              "Anmeldeseite erneut öffnen",
              "Weiter mit Remote-Sitzung");
            if (login_result != DialogResult.Yes)
              break;
            await RunTailscale("up --accept-routes");
            if (GetTailscaleIpv4().Length > 0)
            {
              tailscaleConnectedByJaldeLia = true;
              UpdateTailscaleConnectionNotice();
              return;
            }
          }
        }
      }
      // Reached whenever no address was obtained, so the session runs through the relay alone.
      status.Text = "Tailscale-APN optional – Remote-Sitzung hat Vorrang";
      UpdateTailscaleConnectionNotice();
    }

    void ReleaseOptionalTailscale()
    {
      // Only a connection this program brought up is taken down; one that already existed is left
      // alone.
      if (!tailscaleConnectedByJaldeLia)
        return;
      // In support mode with unattended access enabled, the connection is kept up.
      if (supportMode && unattendedEnabled)
        return;
      tailscaleConnectedByJaldeLia = false;
      // Fire-and-forget, so the caller, for example the exit path, is not held up by the
      // command-line tool.
      Task.Run(async delegate { await RunTailscale("down"); });
    }

    static string GetTailscaleIpv4()
    {
      try
      {
        // Only adapters that are not down and whose name or description contains "tailscale" are
        // searched.
        foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
          if (adapter.OperationalStatus == OperationalStatus.Down
            || (adapter.Name + " " + adapter.Description).IndexOf("tailscale", StringComparison.OrdinalIgnoreCase) < 0)
            continue;
          foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
          {
            byte[] bytes = unicast.Address.GetAddressBytes();
            // Tailscale vergibt IPv4-Adressen aus 100.64.0.0/10.
            if (unicast.Address.AddressFamily == AddressFamily.InterNetwork && bytes[0] == 100 && (bytes[1] & 0xC0) == 64)
              return unicast.Address.ToString();
          }
        }
      }
      catch {}
      // Enumeration errors are swallowed and, like no match, give ""; callers test Length > 0.
      return "";
    }

    // Hält fest, ob die Fernwartung über das optionale Tailscale-APN oder direkt über das Relay läuft
    // (tailscaleConnectionNotice erscheint im Verbindungsstatus und in Fehlermeldungen).
    void UpdateTailscaleConnectionNotice()
    {
      // The notice is set only when the option is enabled but no Tailscale address exists;
      // otherwise it is empty.
      tailscaleConnectionNotice = !tailscaleEnabled || GetTailscaleIpv4().Length > 0
        ? ""
        : "Optionales Tailscale-APN ist nicht aktiv; die Fernwartung läuft direkt über das Relay.";
    }

    /// <summary>
    /// Two-button dialog: Enter chooses yes and Escape chooses no. Every result other than Yes,
    /// such as closing the window, is reported as No.
    /// </summary>
    DialogResult ShowModernChoice(string titleValue, string textValue, string yesText, string noText)
    {
      using (Form dialog = ModernDialog(titleValue, new Size(600, 300)))
      {
        dialog.Controls.Add(ModernDialogTitle(titleValue));
        dialog.Controls.Add(new Label
        {
          Text = textValue,
          Location = new Point(22, 66),
          Size = new Size(550, 150),
          Font = new Font("Segoe UI", 9f),
          ForeColor = ModernDark
        });
        Button no = ModernSecondaryButton(noText, 22, 240, 200);
        Button yes = ModernPrimaryButton(yesText, 342, 240, 230);
        no.DialogResult = DialogResult.No;
        yes.DialogResult = DialogResult.Yes;
        dialog.Controls.Add(no);
        dialog.Controls.Add(yes);
        dialog.AcceptButton = yes;
        dialog.CancelButton = no;
        return dialog.ShowDialog(ModernDialogOwner()) == DialogResult.Yes ? DialogResult.Yes : DialogResult.No;
      }
    }

    /// <summary>
    /// Discards the output; like the overload it calls, it throws FileNotFoundException when no
    /// executable is found.
    /// </summary>
    static async Task RunTailscale(string arguments)
    {
      await RunTailscale(arguments, false);
    }

    /// <summary>
    /// Looks up the executable on each call, and returns the output only when captureOutput is
    /// true.
    /// </summary>
    static async Task<string> RunTailscale(string arguments, bool captureOutput)
    {
      string executable = FindTailscale();
      if (executable.Length == 0)
        throw new FileNotFoundException("Tailscale ist auf diesem PC nicht installiert.");
      string output = await RunTailscale(executable, arguments);
      return captureOutput ? output : "";
    }

    /// <summary>
    /// Runs the tool hidden on a pool thread and waits for it to exit. Standard output and error
    /// are both written to the trace, but only standard output is returned.
    /// </summary>
    static async Task<string> RunTailscale(string executable, string arguments)
    {
      ProcessStartInfo info = new ProcessStartInfo
      {
        FileName = executable,
        Arguments = arguments,
        WindowStyle = ProcessWindowStyle.Hidden,
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true
      };
      return await Task.Run(delegate
      {
        using (Process process = Process.Start(info))
        {
          string output = process.StandardOutput.ReadToEnd();
          string error = process.StandardError.ReadToEnd();
          process.WaitForExit();
          Trace.WriteLine(output + error);
          return output;
        }
      });
    }

    /// <summary>
    /// Tries the 64-bit and then the 32-bit program folder; "" means not installed, which callers
    /// test by Length.
    /// </summary>
    static string FindTailscale()
    {
      string[] candidates =
      {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tailscale", "tailscale.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Tailscale", "tailscale.exe")
      };
      foreach (string candidate in candidates)
        if (File.Exists(candidate)) return candidate;
      return "";
    }

    /// <summary>
    /// Removes embedded double quotes rather than escaping them, then wraps the value: ab"c becomes
    /// "abc", and null becomes "".
    /// </summary>
    static string Quote(string value) { return "\"" + (value ?? "").Replace("\"", "") + "\""; }

    /// <summary>
    /// Builds a hidden second RemoteForm that makes the actual connection, copies the relay,
    /// target, password, quality and API settings into it, and shows a modal progress dialog. It
    /// returns an already completed task because all the work is synchronous. Nothing happens in
    /// support mode or when this form is itself a dedicated session.
    /// </summary>
    Task LaunchParallelTechnicianSession(
      string targetId,
      string password,
      AvailableTarget target,
      bool rememberPassword,
      bool usedSavedPassword,
      long jaldeLiaTicketId = 0)
    {
      if (supportMode || dedicatedTechnicianSession)
        return Task.FromResult(0);

      RemoteForm child = new RemoteForm(false, false, true);
      child.relay.Text = relay.Text.Trim();
      child.techKey.Text = "";
      child.session.Text = targetId;
      child.pin.Text = password;
      child.adaptiveQualityMode = adaptiveQualityMode;
      child.qualityPreset.SelectedIndex = qualityPreset.SelectedIndex;
      child.ApplyQualityPreset();
      child.UpdateTechnicianQualityMenuChecks();
      child.dedicatedTechnicianTarget = target;
      child.dedicatedTechnicianTargetId = targetId;
      // Each child gets a fresh approval request ID, formatted as 32 hex digits without dashes.
      child.approvalRequestId = Guid.NewGuid().ToString("N");
      KnownDevice knownTarget = FindKnownDevice(targetId);
      child.jaldeLiaServerUrl = jaldeLiaServerUrl;
      child.jaldeLiaProgramKey = jaldeLiaProgramKey;
      // A target unknown to this form gets automatic tickets and start screenshots; a known target
      // keeps its own settings.
      child.jaldeLiaAutoCreate = knownTarget == null || knownTarget.AutoTicketEnabled;
      child.jaldeLiaStartScreenshot = knownTarget == null || knownTarget.StartScreenshotEnabled;
      child.jaldeLiaRole = jaldeLiaRole;
      child.pendingJaldeLiaTicketId = jaldeLiaTicketId;
      // The child first looks the target up in its own device list. If it finds none, a copy is
      // built from this form's entry; otherwise the child's entry takes this form's ticket and
      // screenshot flags.
      child.pendingKnownDevice = child.FindKnownDevice(targetId);
      if (child.pendingKnownDevice == null && knownTarget != null)
      {
        child.pendingKnownDevice = new RemoteForm.KnownDevice
        {
          Id = targetId,
          Name = knownTarget.Name,
          AutoTicketEnabled = knownTarget.AutoTicketEnabled,
          StartScreenshotEnabled = knownTarget.StartScreenshotEnabled
        };
      }
      else if (child.pendingKnownDevice != null && knownTarget != null)
      {
        child.pendingKnownDevice.AutoTicketEnabled = knownTarget.AutoTicketEnabled;
        child.pendingKnownDevice.StartScreenshotEnabled = knownTarget.StartScreenshotEnabled;
      }
      child.pendingModernPassword = password;
      child.pendingModernRemember = rememberPassword;
      child.pendingModernUsedSavedPassword = usedSavedPassword;
      // Manual password mode is used unless the target is listed as unattended.
      child.manualPasswordConnection = !(target != null && target.Unattended);
      if (target != null)
        child.availableTargets.Items.Add(target);
      child.targetRefreshTimer.Stop();
      child.ShowInTaskbar = false;
      // Opacity 0 and no taskbar entry keep the child form itself invisible.
      child.Opacity = 0;
      child.FormClosed += delegate
      {
        parallelTechnicianSessions.Remove(child);
        // Die Sitzungskopie merkt sich ein neues Gerät bzw. ein neues Passwort nur in ihrer eigenen Liste.
        KnownDevice saved = child.FindKnownDevice(targetId), known = FindKnownDevice(targetId);
        if (saved == null || (known != null && known.Password == saved.Password)) return;
        if (known == null) knownDevices.Add(saved); else known.Password = saved.Password;
        SaveKnownDevices();
        RefreshModernDeviceCards();
      };
      // Both Shown handlers call AttemptConnection, which checks connected and
      // connectionAttemptInProgress before starting.
      child.Shown += delegate { BeginInvoke(new Action(child.AttemptConnection)); };
      // Tracked so CloseParallelTechnicianSessions can close the child; its FormClosed handler
      // removes it again.
      parallelTechnicianSessions.Add(child);

      // The child holds the dialog only while it is shown, so it can close it through
      // CloseDedicatedConnectionProgress; the reference is cleared before the dialog is disposed.
      using (Form progress = CreateConnectionProgressDialog(targetId, target))
      {
        child.dedicatedConnectionProgress = progress;
        progress.Shown += delegate { BeginInvoke(new Action(child.AttemptConnection)); };
        progress.ShowDialog(this);
        child.dedicatedConnectionProgress = null;
      }
      return Task.FromResult(0);
    }

    /// <summary>
    /// The early return makes repeated calls from the two Shown handlers do nothing while a
    /// connection or an attempt is active.
    /// </summary>
    async void AttemptConnection()
    {
      // Die parallele Technikersitzung bleibt unsichtbar; ihr Fenster-Handle wird für die
      // Rückmeldungen des Relays (BeginInvoke) dennoch benötigt.
      if (!IsHandleCreated)
        CreateHandle();
      if (connected || connectionAttemptInProgress)
        return;
      await StartSession();
    }

    /// <summary>
    /// The dialog has no control box, so the user cannot close it. It is closed through
    /// CloseDedicatedConnectionProgress, and the caller disposes it.
    /// </summary>
    Form CreateConnectionProgressDialog(string targetId, AvailableTarget target)
    {
      string name = TechnicianTargetName(target, targetId);
      Form dialog = ModernDialog("Verbindung wird aufgebaut", new Size(520, 205));
      dialog.ControlBox = false;
      dialog.Controls.Add(ModernDialogTitle("Verbindung wird aufgebaut"));
      dialog.Controls.Add(new Label
      {
        Text = "Baue Verbindung zu Ziel-PC " + name + " auf …\r\nCT-ID: " + targetId,
        Location = new Point(22, 70),
        Size = new Size(476, 50),
        Font = new Font("Segoe UI", 10f),
        ForeColor = ModernDark
      });
      dialog.Controls.Add(new ProgressBar
      {
        Location = new Point(22, 142),
        Size = new Size(476, 18),
        Style = ProgressBarStyle.Marquee,
        MarqueeAnimationSpeed = 28
      });
      return dialog;
    }

    /// <summary>
    /// Sources are tried in order: the explicit target, the available list, the dedicated target,
    /// then the known devices or the pending device. The computer name falls back to the caption
    /// and then to the ID. For example, computer "PC01" with caption "Kasse" gives "PC01 · Kasse",
    /// while two strings that are equal ignoring case give just "PC01".
    /// </summary>
    string TechnicianTargetName(AvailableTarget target, string targetId)
    {
      string id = targetId ?? session.Text.Trim();
      AvailableTarget availableTarget = target ?? FindAvailableTarget(id) ?? dedicatedTechnicianTarget;
      KnownDevice knownDevice = FindKnownDevice(id) ?? pendingKnownDevice;
      string computer = availableTarget == null ? (knownDevice == null ? "" : knownDevice.ComputerName) : availableTarget.ComputerName;
      string caption = availableTarget == null ? (knownDevice == null ? "" : knownDevice.Name) : availableTarget.Name;
      if (string.IsNullOrWhiteSpace(computer))
        computer = caption;
      if (string.IsNullOrWhiteSpace(computer))
        computer = targetId;
      return !string.IsNullOrWhiteSpace(caption)
        && !string.Equals(caption, computer, StringComparison.OrdinalIgnoreCase)
        ? computer + " · " + caption
        : computer;
    }

    string TechnicianTargetContext(string targetId = null)
    {
      // The ID is trimmed and upper-cased, so " ab12 " is both shown and looked up as "AB12".
      string id = (targetId ?? session.Text.Trim()).Trim().ToUpperInvariant();
      return "Ziel-PC: " + TechnicianTargetName(null, id) + " · CT-ID: " + id;
    }

    void UpdateTechnicianTargetCaption()
    {
      // Also skipped once the toolbar has been disposed.
      if (supportMode || technicianToolbarTarget.IsDisposed)
        return;
      technicianToolbarTarget.Text = TechnicianTargetContext();
    }

    void CloseDedicatedConnectionProgress()
    {
      // Copied to a local so that a concurrent reset of the field cannot null it between the check
      // and its use.
      Form progress = dedicatedConnectionProgress;
      if (progress == null || progress.IsDisposed)
        return;
      try
      {
        // May be called from a non-UI thread. The close is then marshalled to the dialog's thread,
        // and disposal is checked again there because the dialog may be gone by then.
        if (progress.InvokeRequired)
          progress.BeginInvoke(new Action(delegate { if (!progress.IsDisposed) progress.Close(); }));
        else
          progress.Close();
      }
      catch {}
    }

    void CloseParallelTechnicianSessions()
    {
      // Iterates a copy because each child's FormClosed handler removes it from the list while
      // Close runs.
      foreach (RemoteForm child in parallelTechnicianSessions.ToArray())
      {
        try
        {
          // modernProgramClosing is set first so the child's closing path treats the close as
          // program shutdown.
          child.modernProgramClosing = true;
          child.Close();
        }
        catch {}
      }
      parallelTechnicianSessions.Clear();
    }

    void OpenTechnicianSessionWindow()
    {
      // At most one session window per form, and none in support mode.
      if (supportMode || technicianSessionWindow != null) return;
      // These controls are moved into the new window, so once they are disposed they cannot be
      // reused.
      if (screen.IsDisposed || technicianToolbar.IsDisposed || transferPanel.IsDisposed)
      {
        ShowModernMessage("Fernwartungsfenster nicht verfügbar", "Die Anzeigeelemente der vorherigen Sitzung wurden bereits beendet. Bitte JALDELIA Fernwartung einmal neu starten.", true);
        return;
      }

      Form window = new Form
      {
        Text = "JaldeLia Fernwartung v" + JaldeLiaVersion + " · " + TechnicianTargetName(null, session.Text.Trim()),
        StartPosition = FormStartPosition.Manual,
        Size = technicianSessionSize,
        MinimumSize = new Size(820, 560),
        BackColor = Color.Black,
        Icon = this.Icon,
        KeyPreview = true
      };

      // Open the dedicated session window next to the technician panel
      // on the already active monitor instead of letting Windows choose an
      // arbitrary monitor position. The user can still move or resize it.
      Rectangle parentScreen = Screen.FromControl(this).WorkingArea;
      // Placed 12 pixels right of this form and clamped into the working area of its monitor. For
      // example, with a 0..1920 area, Right = 900 and width 1200: max(0, 912) = 912 and min(720,
      // 912) = 720, so the window shifts left to stay fully visible.
      int x = Math.Min(parentScreen.Right - window.Width, Math.Max(parentScreen.Left, Right + 12));
      int y = Math.Min(parentScreen.Bottom - window.Height, Math.Max(parentScreen.Top, Top));
      window.Location = new Point(x, y);

      UpdateTechnicianTargetCaption();

      // Reparenting moves the existing toolbar, transfer panel and screen into the window;
      // CloseTechnicianSessionWindow moves them back.
      technicianToolbar.Parent = window;
      technicianToolbar.Dock = DockStyle.Top;
      technicianToolbar.Visible = true;
      UpdateTechnicianToolbarResponsiveLayout(window.ClientSize.Width);
      // The toolbar layout follows the window width on each resize, and is skipped once the
      // toolbar is disposed.
      window.ClientSizeChanged += delegate { if (!technicianToolbar.IsDisposed) UpdateTechnicianToolbarResponsiveLayout(window.ClientSize.Width); };

      transferPanel.Parent = window;
      transferPanel.Dock = DockStyle.Bottom;

      screen.Parent = window;
      screen.Dock = DockStyle.Fill;
      screen.Visible = true;
      screen.BringToFront();
      // The low-level hook exists only while the window is active. Deactivation removes it and
      // releases keys still held on the remote side.
      window.Activated += delegate { InstallTechnicianKeyboardHook(); };
      window.Deactivate += delegate { RemoveTechnicianKeyboardHook(true); };
      // Keys that reach the window's own events take the same ForwardShortcut path as hooked keys.
      window.KeyDown += async delegate(object sender, KeyEventArgs e)
      {
        await ForwardShortcut(e, true);
      };
      window.KeyUp += async delegate(object sender, KeyEventArgs e)
      {
        await ForwardShortcut(e, false);
      };
      window.FormClosing += delegate(object sender, FormClosingEventArgs e)
      {
        // Closes made in code set closingTechnicianSessionWindow and pass straight through. A
        // close by the user is cancelled and, after confirmation, turned into StopSession.
        if (closingTechnicianSessionWindow)
          return;
        e.Cancel = true;
        if (!ConfirmModern("Fernwartung beenden", "Soll die laufende Fernwartung wirklich beendet werden?\r\n\r\nMit Abbrechen bleibt die Fernwartung vollständig geöffnet.", "Fernwartung beenden"))
          return;
        StopSession("Fernwartungsfenster wurde geschlossen.");
      };
      window.FormClosed += delegate
      {
        RemoveTechnicianKeyboardHook(true);
        technicianSessionWindow = null;
        // A dedicated session form closes itself once its window is gone; the close is queued
        // through BeginInvoke and skipped if the form is already being disposed.
        if (dedicatedTechnicianSession && !IsDisposed && !Disposing)
          BeginInvoke(new Action(delegate { modernProgramClosing = true; Close(); }));
      };
      technicianSessionWindow = window;

      // A dedicated session's window is shown without an owner; otherwise this form owns it.
      if (dedicatedTechnicianSession)
        window.Show();
      else
        window.Show(this);
    }

    void CloseTechnicianSessionWindow()
    {
      if (technicianSessionWindow == null) return;
      RemoveTechnicianKeyboardHook(true);
      // Set before Close so the FormClosing handler neither cancels nor asks for confirmation.
      closingTechnicianSessionWindow = true;
      Form window = technicianSessionWindow;
      try
      {
        // The shared controls are moved back and hidden before the window closes, because closing
        // a modeless form disposes it together with its child controls.
        if (!screen.IsDisposed) { screen.Parent = this; screen.Visible = false; }
        if (!technicianToolbar.IsDisposed) { technicianToolbar.Parent = this; technicianToolbar.Visible = false; }
        if (!transferPanel.IsDisposed) { transferPanel.Parent = this; transferPanel.Visible = false; }
        window.Close();
      }
      catch {}
      // The flag is reset and the reference cleared even if moving the controls or closing threw.
      closingTechnicianSessionWindow = false;
      technicianSessionWindow = null;
    }

    void InstallTechnicianKeyboardHook()
    {
      // Installed only for a technician with a live connection and an open session window, and
      // only once; a nonzero handle means a hook is already active.
      if (supportMode || !connected || technicianSessionWindow == null
        || technicianSessionWindow.IsDisposed || technicianKeyboardHook != IntPtr.Zero)
        return;
      try
      {
        // The delegate is kept in a field so the garbage collector keeps it alive while Windows
        // holds the native callback pointer; a failed install clears both fields.
        technicianKeyboardHookCallback = TechnicianKeyboardHook;
        technicianKeyboardHook = SetWindowsHookEx(WH_KEYBOARD_LL, technicianKeyboardHookCallback, GetModuleHandle(null), 0);
        if (technicianKeyboardHook == IntPtr.Zero)
          technicianKeyboardHookCallback = null;
      }
      catch
      {
        technicianKeyboardHook = IntPtr.Zero;
        technicianKeyboardHookCallback = null;
      }
    }

    IntPtr TechnicianKeyboardHook(int code, IntPtr wParam, IntPtr lParam)
    {
      // Negative codes must be passed on unprocessed. Keys are captured only while connected and
      // while the session window is the active form.
      if (code < 0 || !connected || technicianSessionWindow == null
        || technicianSessionWindow.IsDisposed
        || !ReferenceEquals(Form.ActiveForm, technicianSessionWindow))
        return CallNextHookEx(technicianKeyboardHook, code, wParam, lParam);

      int message = wParam.ToInt32();
      bool down = message == WM_KEYDOWN || message == WM_SYSKEYDOWN;
      bool up = message == WM_KEYUP || message == WM_SYSKEYUP;
      // Messages other than key down and key up pass through unchanged.
      if (!down && !up)
        return CallNextHookEx(technicianKeyboardHook, code, wParam, lParam);

      KbdLlHookStruct data = (KbdLlHookStruct)Marshal.PtrToStructure(lParam, typeof(KbdLlHookStruct));
      int key = unchecked((int)data.VirtualKey);
      int scanCode = unchecked((int)data.ScanCode);
      // Bit 0 of the flags marks an extended key, such as the arrow keys outside the numeric pad.
      bool extended = (data.Flags & 1) != 0;

      // This callback is part of the Windows input chain. Return immediately
      // and transport the captured event on the normal WinForms thread.
      try
      {
        BeginInvoke(new Action(delegate
        {
          ForwardTechnicianHookKey(down, key, scanCode, extended);
        }));
      }
      catch {}
      // A nonzero return keeps the key from reaching later hooks and local windows, so
      // combinations such as Win or Alt+Tab go only to the remote PC.
      return new IntPtr(1);
    }

    async Task ForwardTechnicianHookKey(bool down, int key, int scanCode, bool extended)
    {
      // Checked again because the queued call can run after a disconnect or after the window has
      // closed.
      if (!connected || isHost || technicianSessionWindow == null || technicianSessionWindow.IsDisposed)
        return;

      // The pressed set lets RemoveTechnicianKeyboardHook send key-ups for keys still held when
      // the hook goes away.
      if (down)
        technicianPressedKeys.Add(key);
      else
        technicianPressedKeys.Remove(key);

      if (key == VK_LMENU || key == VK_RMENU)
        technicianHookAltDown = down;

      // Windows keys are sent directly as raw key events with their scan code and extended flag,
      // bypassing ForwardShortcut.
      if (key == VK_LWIN || key == VK_RWIN)
      {
        if (socket != null)
          await SendKey(down ? "key-down" : "key-up", key, scanCode, extended);
        return;
      }

      // Other keys go through the form's own key handling. This KeyEventArgs carries only the key
      // code, with no modifier bits.
      await ForwardShortcut(new KeyEventArgs((Keys)key), down);
    }

    const int VK_LWIN = 0x5B, VK_RWIN = 0x5C, VK_LMENU = 0xA4, VK_RMENU = 0xA5;

    // Tasten des Sitzungsfensters und des Tastatur-Hooks laufen durch die Tastenbehandlung dieses Formulars
    // (Bedienfeld, Alt+^, Alt+Pfeil unten = Strg+Alt+Entf, Live-Eingabe); beim Loslassen folgt die Zwischenablage.
    async Task ForwardShortcut(KeyEventArgs e, bool down)
    {
      // A key press runs only OnKeyDown; a release runs OnKeyUp and then HandleRemoteKeyUp.
      if (down)
      {
        OnKeyDown(e);
        return;
      }
      OnKeyUp(e);
      await HandleRemoteKeyUp(e);
    }

    void RemoveTechnicianKeyboardHook(bool releaseRemoteKeys)
    {
      // The field is cleared before unhooking, so a second call or the install check sees no
      // active hook.
      IntPtr hook = technicianKeyboardHook;
      technicianKeyboardHook = IntPtr.Zero;
      if (hook != IntPtr.Zero)
      {
        try { UnhookWindowsHookEx(hook); }
        catch {}
      }
      technicianKeyboardHookCallback = null;
      if (releaseRemoteKeys && connected && !isHost)
      {
        // The keys are copied and the set cleared before sending, so the queued sends work on a
        // snapshot. Each key-up goes out with scan code 0, not extended, and only if a socket
        // still exists when it runs.
        int[] pressed = new int[technicianPressedKeys.Count];
        technicianPressedKeys.CopyTo(pressed);
        technicianPressedKeys.Clear();
        technicianHookAltDown = false;
        foreach (int releaseKey in pressed)
        {
          try
          {
            BeginInvoke(new Action(async delegate
            {
              if (socket != null)
                await SendKey("key-up", releaseKey, 0, false);
            }));
          }
          catch {}
        }
      }
      else
      {
        // Without the release request, or when not connected as a technician, the tracking is just
        // reset.
        technicianPressedKeys.Clear();
        technicianHookAltDown = false;
      }
    }

    void InitializeTaAnalysis()
    {
      // 15000 ms, so one refresh every 15 seconds while the timer runs.
      taAnalysisTimer.Interval = 15000;
      taAnalysisTimer.Tick += async delegate
      {
        try { await RefreshTaAnalysis(); }
        catch (Exception ex)
        {
          // A failed refresh marks the snapshot status under its lock and reports the message
          // through ShowSupportActivity.
          lock (taSnapshotLock) taSnapshot.Status = "TA-Analyse nicht verfügbar";
          ShowSupportActivity("TA-Analyse nicht verfügbar: " + SafeServiceText(ex.Message));
        }
      };
      UpdateTaAnalysisTimer();
    }

    void UpdateTaAnalysisTimer()
    {
      // The timer runs only in support mode with the analysis enabled; otherwise it is stopped.
      if (!supportMode || !taAnalysisEnabled)
      {
        taAnalysisTimer.Stop();
        return;
      }
      taAnalysisTimer.Start();
      // Starting also triggers one immediate refresh instead of waiting for the first tick; the
      // returned task is discarded.
      _ = RefreshTaAnalysis();
    }

    void SetTaAnalysisEnabled(bool enabled, bool remotelyChanged)
    {
      // Ignored outside support mode.
      if (!supportMode)
        return;
      taAnalysisEnabled = enabled;
      if (enabled)
        ShowSupportActivity(HasTankMaintenanceApi()
          ? "TA-Analyse ist aktiv. Neustarts werden über den lokalen ZalmerexTankstellenService ausgeführt."
          : "TA-Analyse ist aktiv. Für ‚TA neu starten‘ bitte den lokalen ZalmerexTankstellenService in den Einstellungen einrichten.");
      // Disabling replaces the snapshot with an empty one under the lock, so old values are not
      // reported.
      if (!enabled)
        lock (taSnapshotLock) taSnapshot = new TaSnapshot();
      UpdateTaAnalysisTimer();
      SaveSettings();
      if (remotelyChanged)
        ShowSupportActivity(enabled ? "TA-Analyse wurde vom Techniker aktiviert." : "TA-Analyse wurde vom Techniker deaktiviert.");
      // A connected host sends telemetry immediately instead of waiting for the telemetry timer.
      if (connected && isHost)
        SendHostTelemetry();
    }

  }
}
