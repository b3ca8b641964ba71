"""Upload routes of the MISAVEX platform stand-in, and the S3-compatible storage behind them.

Stands in for the platform's managed package storage: it starts moto's S3-compatible server on a
second loopback port in this process, hands out upload grants for a completed packaging session
(temporary credentials for that storage, or presigned PUT URLs when the session asks for them),
and publishes a package only after reading every stored object back, checking its byte length and
SHA-256 against the uploaded inventory, and checking that every manifest named by the session's
completion is stored and carries the session's key IDs.
"""
import hashlib
import json
import posixpath
import re
import secrets
import uuid
from datetime import timedelta

import boto3
from botocore.config import Config
from flask import jsonify, request
from moto.server import ThreadedMotoServer

import sessions
from state import parse_uuid, problem, timestamp, utc_now

BUCKET = "misavex-packages"
GRANT_LIFETIME = timedelta(hours=1)
URL_LIFETIME = timedelta(minutes=15)
SHA256_HEX = re.compile(r"^[0-9a-f]{64}$")


def register(app, state):
    storage = ThreadedMotoServer(ip_address="127.0.0.1", port=state.s3_port, verbose=False)
    storage.start()
    state.s3_port = storage.get_host_and_port()[1]
    endpoint = f"http://127.0.0.1:{state.s3_port}"
    # moto accepts any credentials; the stand-in signs its own calls with a key of its own.
    s3 = boto3.client(
        "s3", endpoint_url=endpoint, region_name="us-east-1",
        aws_access_key_id="AKIA" + secrets.token_hex(8).upper(),
        aws_secret_access_key=secrets.token_urlsafe(30),
        config=Config(signature_version="s3v4", s3={"addressing_style": "path"}))
    s3.create_bucket(Bucket=BUCKET)
    # Published packages are read by players from the public base URL without credentials.
    s3.put_bucket_policy(Bucket=BUCKET, Policy=json.dumps({"Version": "2012-10-17", "Statement": [
        {"Effect": "Allow", "Principal": "*", "Action": "s3:GetObject", "Resource": f"arn:aws:s3:::{BUCKET}/*"}]}))
    public_base_url = f"{endpoint}/{BUCKET}"

    def authorized(session_id):
        """The session record when the request carries its token, or the environment's client
        headers with its site id; else the problem answer to return."""
        record = sessions.find_session(state, session_id)
        if record is None:
            return None, problem(404, "Packaging Session not found.")
        if not sessions.bearer_ok(record) and state.environment_refusal(request.headers.get("X-MISAVEX-Site-Id")):
            return None, problem(401, "The upload request is not authorized for this Packaging Session.")
        if record["session"]["status"] != "completed":
            return None, problem(409, "Only a locally completed Packaging Session can be uploaded.")
        return record, None

    def package_prefix(record):
        with state.lock:
            upload = state.uploads.setdefault(record["session"]["id"], {"packageId": uuid.uuid4().hex})
        return f"packages/{upload['packageId']}"

    def read(key):
        return s3.get_object(Bucket=BUCKET, Key=key)["Body"].read()

    @app.post("/api/v1/local-packaging-sessions/<session_id>/upload-grant")
    def upload_grant(session_id):
        record, error = authorized(session_id)
        if error:
            return error
        mode = record["uploadMode"]
        credentials = None
        if mode == "temporary-credentials":
            credentials = {"accessKeyId": "ASIA" + secrets.token_hex(8).upper(),
                           "secretAccessKey": secrets.token_urlsafe(30),
                           "sessionToken": secrets.token_urlsafe(48)}
        return jsonify({"provider": "s3-compatible", "bucketName": BUCKET, "endpointUrl": endpoint,
                        "publicBaseUrl": public_base_url, "objectPrefix": package_prefix(record),
                        "expiresAt": timestamp(utc_now() + GRANT_LIFETIME), "credentials": credentials,
                        "uploadMode": mode})

    @app.post("/api/v1/local-packaging-sessions/<session_id>/upload-url")
    def upload_url(session_id):
        record, error = authorized(session_id)
        if error:
            return error
        if record["uploadMode"] != "presigned-urls":
            return problem(409, "This Packaging Session uploads with temporary credentials.")
        body = request.get_json(silent=True) or {}
        path, length, checksum = body.get("relativePath"), body.get("byteLength"), body.get("checksumSha256")
        content_type = body.get("contentType") or "application/octet-stream"
        if not safe_path(path) or not isinstance(length, int) or length < 0 or not SHA256_HEX.match(str(checksum)):
            return problem(400, "An upload URL needs a relative path, a byte length and a SHA-256.")
        key = f"{package_prefix(record)}/{path}"
        url = s3.generate_presigned_url(
            "put_object", ExpiresIn=int(URL_LIFETIME.total_seconds()),
            Params={"Bucket": BUCKET, "Key": key, "ContentType": content_type, "Metadata": {"sha256": checksum}})
        return jsonify({"method": "PUT", "uploadUrl": url,
                        "headers": {"Content-Type": content_type, "x-amz-meta-sha256": checksum},
                        "objectPath": key, "publicUrl": f"{public_base_url}/{key}",
                        "expiresAt": timestamp(utc_now() + URL_LIFETIME)})

    @app.post("/api/v1/local-packaging-sessions/<session_id>/upload-complete")
    def upload_complete(session_id):
        record, error = authorized(session_id)
        if error:
            return error
        objects = (request.get_json(silent=True) or {}).get("objects")
        if not isinstance(objects, list) or not objects:
            return problem(400, "The upload inventory is empty.")
        prefix = package_prefix(record)
        inventory = {}
        for item in objects:
            path, length, checksum = item.get("relativePath"), item.get("byteLength"), item.get("checksumSha256")
            if not safe_path(path) or path in inventory or not isinstance(length, int) \
                    or not SHA256_HEX.match(str(checksum)):
                return problem(400, f"Invalid or repeated inventory entry: {path}")
            try:
                stored = read(f"{prefix}/{path}")
            except s3.exceptions.NoSuchKey:
                return problem(422, f"The object {path} was not uploaded.")
            if len(stored) != length or hashlib.sha256(stored).hexdigest() != checksum:
                return problem(422, f"The stored object {path} does not match its byte length and SHA-256.")
            inventory[path] = (length, checksum)

        outputs = []
        for output in record["outputs"]:
            named = completion_manifests(record["completion"], output["outputId"])
            if not named:
                return problem(422, "The completed Packaging Session names no manifest.")
            manifest_urls = {}
            for kind, path in named.items():
                if path not in inventory:
                    return problem(422, f"The manifest {path} named by the completed session was not uploaded.")
                # An HLS master playlist brings the stored media playlists it names, which hold the key lines.
                text = read(f"{prefix}/{path}").decode("utf-8", "replace")
                if path.endswith(".m3u8"):
                    text += "".join(read(f"{prefix}/{name}").decode("utf-8", "replace")
                                    for name in playlist_entries(path, text) if name in inventory)
                text = text.lower()
                if not any(key["keyId"] in text or key["keyId"].replace("-", "") in text for key in output["keys"]):
                    return problem(422, f"The manifest {path} carries none of the session's key IDs.")
                manifest_urls[kind] = f"{public_base_url}/{prefix}/{path}"
            outputs.append({"outputId": output["outputId"], "packagingFormat": output["packagingFormat"],
                            "encryptionKeySetId": output["encryptionKeySetId"], "drmSystems": output["drmSystems"],
                            "manifestUrls": manifest_urls})

        listing = "".join(f"{path}\t{length}\t{checksum}\n" for path, (length, checksum) in sorted(inventory.items()))
        result = {"status": "published", "provider": "s3-compatible", "bucketName": BUCKET,
                  "objectPrefix": prefix, "objectCount": len(inventory),
                  "totalBytes": sum(length for length, _ in inventory.values()),
                  "inventorySha256": hashlib.sha256(listing.encode()).hexdigest(),
                  "publishedAt": timestamp(utc_now()), "outputs": outputs}
        with state.lock:
            state.uploads[record["session"]["id"]]["published"] = result
        return jsonify(result)


def playlist_entries(path, text):
    """The object paths of the URI lines of a playlist stored at path."""
    return [posixpath.normpath(posixpath.join(posixpath.dirname(path), line.strip()))
            for line in text.splitlines() if line.strip() and not line.startswith("#")]


def safe_path(path):
    """A relative object path with forward slashes and no empty, '.' or '..' segment."""
    return (isinstance(path, str) and path and "\\" not in path
            and all(part not in ("", ".", "..") for part in path.split("/")))


def completion_manifests(completion, output_id):
    """The manifests the completion names for one output (else for the whole session), keyed by
    kind; the packager reports them relative to the uploaded folder."""
    reported = next((item for item in completion.get("outputs") or []
                     if parse_uuid(item.get("outputId")) == output_id), None)
    named = (reported or completion).get("manifestPaths") or {}
    if not named and not reported:
        path = completion["manifestPath"]
        named = {"dash" if path.endswith(".mpd") else "hls": path}
    return {kind: str(path).replace("\\", "/").removeprefix("./") for kind, path in named.items()}
