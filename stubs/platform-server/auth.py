"""Sign-in and credential routes of the MISAVEX platform stand-in.

Stands in for the platform's browser sign-in service and its credential check. A client starts a
sign-in, prints the approval page's address and polls until the page was opened; this stand-in's
page approves whoever opens it and issues the credentials of its one environment (client id and
secret), with a credential id that sign-out revokes. The validate route accepts only this
environment's own Site ID, client id and secret.
"""
import secrets
import uuid
from datetime import timedelta

from flask import jsonify, request

from state import problem, timestamp, utc_now

SIGN_IN_LIFETIME = timedelta(minutes=10)
CREDENTIAL_LIFETIME = timedelta(days=30)


def register(app, state):
    @app.post("/api/v1/local-packaging-credentials/validate")
    def validate_credentials():
        if refused := state.environment_refusal((request.get_json(silent=True) or {}).get("siteId")):
            return refused
        return jsonify({"valid": True, "siteId": state.site_id, "environmentName": state.environment_name})

    @app.post("/api/v1/packager-sign-ins")
    def start_sign_in():
        sign_in_id = str(uuid.uuid4())
        record = {
            "pollToken": secrets.token_urlsafe(24),
            "expiresAt": utc_now() + SIGN_IN_LIFETIME,
            "status": "pending",
            "credentialId": None,
            "revoked": False,
        }
        with state.lock:
            state.sign_ins[sign_in_id] = record
        return jsonify({
            "signInId": sign_in_id,
            "pollToken": record["pollToken"],
            "verificationUrl": f"{state.base_url()}/sign-in/{sign_in_id}",
            "expiresAt": timestamp(record["expiresAt"]),
            "intervalSeconds": 1,
        }), 201

    @app.get("/sign-in/<sign_in_id>")
    def approve_sign_in(sign_in_id):
        with state.lock:
            record = state.sign_ins.get(sign_in_id)
            if record is None or record["expiresAt"] <= utc_now():
                return "<!doctype html><title>MISAVEX sign-in</title><p>This sign-in request is unknown or has expired.</p>", 404
            if record["status"] == "pending":
                record["status"] = "approved"
                record["credentialId"] = "bc_" + secrets.token_hex(12)
                record["credentialExpiresAt"] = utc_now() + CREDENTIAL_LIFETIME
        return ("<!doctype html><title>MISAVEX sign-in</title>"
                f"<p>Signed in to {state.environment_name}. You can close this page and return to the Packager.</p>")

    @app.post("/api/v1/packager-sign-ins/<sign_in_id>/complete")
    def complete_sign_in(sign_in_id):
        body = request.get_json(silent=True) or {}
        with state.lock:
            record = state.sign_ins.get(sign_in_id)
            if record is None:
                return problem(404, "The sign-in request is unknown.")
            if not secrets.compare_digest(str(body.get("pollToken", "")), record["pollToken"]):
                return problem(403, "The sign-in request belongs to another client.")
            if record["status"] == "collected" or (record["status"] == "pending" and record["expiresAt"] <= utc_now()):
                return problem(410, "The sign-in request has expired or was already used.")
            if record["status"] == "pending":
                return jsonify({"status": "pending"}), 202
            record["status"] = "collected"
            return jsonify({
                "credentialId": record["credentialId"],
                "siteId": state.site_id,
                "accessKey": state.access_key,
                "kmsToken": state.kms_token,
                "displayName": "Local user",
                "environmentName": state.environment_name,
                "expiresAt": timestamp(record["credentialExpiresAt"]),
            })

    @app.delete("/api/v1/packager-browser-credentials/<credential_id>")
    def revoke_credential(credential_id):
        if refused := state.client_refusal():
            return refused
        with state.lock:
            record = next((r for r in state.sign_ins.values()
                           if r["credentialId"] == credential_id and not r["revoked"]), None)
            if record is None:
                return problem(404, "The browser credential is unknown or already revoked.")
            record["revoked"] = True
        return "", 204
