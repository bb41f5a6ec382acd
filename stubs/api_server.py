#!/usr/bin/env python3
"""Stand-in for the SyleLia API server, which commands the agents of many machines.

Plain, in-memory, standard library only; for running and testing the agent on this machine.
    python3 stubs/api_server.py PORT     listens on http://127.0.0.1:PORT

POST /api/agents/register                      {computerName, clientName, locationName, agentVersion}
                                               -> {computerId}, a fresh GUID
POST /api/agents/{computerId}/commands         {command} -> {id}; queues a command for the agent
GET  /api/agents/{computerId}/commands         -> [{id, command}]; hands each queued command out once
POST /api/agents/{computerId}/commands/{id}/result   {exitCode, output}; the agent reports back
GET  /api/agents/{computerId}/results          -> [{id, command, exitCode, output}]
"""
import json
import re
import sys
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

agents = {}  # computerId -> {"info": registration, "queue": [...], "sent": {id: command}, "results": [...]}
lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def read_json(self):
        return json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")

    def find_agent(self, pattern):
        """The path's match of pattern and the agent it names; the agent is None once a 404 is answered."""
        m = re.fullmatch(pattern, self.path)
        agent = agents.get(m[1]) if m else None
        if agent is None:
            self.answer(404, {"error": "unknown computerId" if m else "not found"})
        return m, agent

    def do_POST(self):
        body = self.read_json()
        with lock:
            if self.path == "/api/agents/register":
                computer_id = str(uuid.uuid4())
                agents[computer_id] = {"info": body, "queue": [], "sent": {}, "results": []}
                return self.answer(200, {"computerId": computer_id})
            m, agent = self.find_agent(r"/api/agents/([^/]+)/commands(?:/([^/]+)/result)?")
            if agent is None:
                return
            if m[2] is None:
                if not body.get("command"):
                    return self.answer(400, {"error": "command is required"})
                command = {"id": str(uuid.uuid4()), "command": body["command"]}
                agent["queue"].append(command)
                return self.answer(200, {"id": command["id"]})
            if m[2] not in agent["sent"]:
                return self.answer(404, {"error": "unknown command id"})
            agent["results"].append({"id": m[2], "command": agent["sent"][m[2]],
                                     "exitCode": body.get("exitCode"), "output": body.get("output")})
            self.answer(200, {})

    def do_GET(self):
        with lock:
            m, agent = self.find_agent(r"/api/agents/([^/]+)/(commands|results)")
            if agent is None:
                return
            if m[2] == "results":
                return self.answer(200, agent["results"])
            pending, agent["queue"] = agent["queue"], []
            agent["sent"].update((c["id"], c["command"]) for c in pending)
            self.answer(200, pending)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print(f"listening on http://127.0.0.1:{server.server_port}", flush=True)
    server.serve_forever()
