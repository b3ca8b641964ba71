"""Packager update routes of the MISAVEX platform stand-in.

Stands in for the platform's release selection: the MISAVEX administrator selects the packager
build each platform follows (a zip of a published CLI folder), and installed packagers ask for it.
The selection is made through a route of this stand-in (the console is not part of the project):
POST /stand-in/packager-releases/<platform>?version=V with the zip as the body, and optionally
sha256=H, the hash the administrator published for it (else the hash of the uploaded bytes).
DELETE on the same address clears the selection.
"""
import hashlib
import re
import uuid

from flask import Response, jsonify, request

from state import problem

PLATFORM = re.compile(r"^(win|osx|linux)-[a-z0-9]+$")


def register(app, state):
    @app.post("/stand-in/packager-releases/<platform>")
    def select_release(platform):
        if refused := state.client_refusal():
            return refused
        version = (request.args.get("version") or "").strip()
        data = request.get_data()
        if not PLATFORM.match(platform) or not version or not data:
            return problem(400, "Give a platform such as linux-x64, ?version= and the build zip as the body.")
        published = (request.args.get("sha256") or hashlib.sha256(data).hexdigest()).lower()
        file_id = str(uuid.uuid4())
        selection = {"version": version, "sha256": published, "fileId": file_id, "data": data}
        with state.lock:
            state.selections[platform] = selection
        return jsonify(_describe(selection)), 201

    @app.delete("/stand-in/packager-releases/<platform>")
    def clear_release(platform):
        if refused := state.client_refusal():
            return refused
        with state.lock:
            state.selections.pop(platform, None)
        return "", 204

    @app.get("/api/v1/packager-releases/selected")
    def selected_release():
        with state.lock:
            selection = state.selections.get(request.args.get("platform", ""))
        if selection is None:
            return "", 204
        return jsonify(_describe(selection))

    @app.get("/api/v1/packager-releases/files/<file_id>")
    def release_file(file_id):
        with state.lock:
            selection = next((s for s in state.selections.values() if s["fileId"] == file_id), None)
        if selection is None:
            return problem(404, "The packager build is no longer selected.")
        return Response(selection["data"], mimetype="application/zip")


def _describe(selection):
    return {
        "version": selection["version"],
        "downloadUrl": f"/api/v1/packager-releases/files/{selection['fileId']}",
        "sha256": selection["sha256"],
    }
