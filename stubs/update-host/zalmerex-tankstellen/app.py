# Stand-in file of the update-host stand-in (stubs/UpdateHost.cs): app.py of the ZalmerexTankstellenService.
# The real app.py is the local HTTP API of the ZalmerexTankstellenService (tankMaintenanceApiUrl, header X-API-Key):
# POST /actions/restart-service, /actions/restart-scheduled-task, /actions/restart-tank-system/start,
# GET /actions/restart-tank-system/jobs/{job_id}, GET/POST /actions/tankplace-reference(/capture).
# This file is what the TA install (Install-ZalmerexTankstellenService.ps1) copies into the install folder and what
# the support manifest offers as tankServiceAppUrl; the update job downloads it and checks its SHA-256 against the
# manifest (tankServiceAppSha256), which the stand-in computes from this very file. It is at least 1024 bytes long
# because DownloadVerifiedFile refuses shorter downloads as incomplete. On this machine the service itself is the
# TankService stand-in on http://127.0.0.1:8765; this file only answers a health request when it is run.
import http.server
import json


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = json.dumps({"status": "ok", "service": "ZalmerexTankstellenService", "path": self.path}).encode()
        self.send_response(200 if self.path == "/health" else 404)
        self.send_header("Content-Type", "application/json")
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    http.server.HTTPServer(("127.0.0.1", 8765), Handler).serve_forever()
