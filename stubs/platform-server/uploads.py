"""Upload routes of the MISAVEX platform stand-in, and the S3-compatible storage behind them.

Stands in for the platform's managed package storage: it starts moto's S3-compatible server on a
second loopback port in this process, hands out upload grants for a completed packaging session
(temporary credentials for that storage, or presigned PUT URLs when the session asks for them),
and publishes a package only after reading every stored object back, checking its byte length and
SHA-256 against the uploaded inventory, and checking that every manifest named by the session's
completion is stored and carries the session's key IDs.
"""
import datetime
import hashlib
import json
import posixpath
import re
import secrets
import uuid

import boto3
from botocore.config import Config
from flask import jsonify, request
from moto.server import ThreadedMotoServer

import sessions
from state import problem

BUCKET = "misavex-packages"
GRANT_SECONDS = 3600
URL_SECONDS = 900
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
        environment_ok = (state.client_ok()
                          and request.headers.get("X-MISAVEX-Site-Id", "").strip().lower() == state.site_id)
        if not (sessions.bearer_ok(record) or environment_ok):
            return None, problem(401, "The upload request is not authorized for this Packaging Session.")
        if record["session"]["status"] != "completed":
            return None, problem(409, "Only a locally completed Packaging Session can be uploaded.")
        return record, None

    def package_prefix(record):
        with state.lock:
            upload = state.uploads.setdefault(record["session"]["id"], {"packageId": uuid.uuid4().hex})
        return f"packages/{upload['packageId']}"

    def timestamp(seconds=0):
        return sessions.timestamp(datetime.datetime.now(datetime.timezone.utc) + datetime.timedelta(seconds=seconds))

    @app.post("/api/v1/local-packaging-sessions/<session_id>/upload-grant")
    def upload_grant(session_id):
        record, error = authorized(session_id)
        if error:
            return error
        mode = record.get("uploadMode") or "temporary-credentials"
        credentials = None
        if mode != "presigned-urls":
            credentials = {"accessKeyId": "ASIA" + secrets.token_hex(8).upper(),
                           "secretAccessKey": secrets.token_urlsafe(30),
                           "sessionToken": secrets.token_urlsafe(48)}
        return jsonify({"provider": "s3-compatible", "bucketName": BUCKET, "endpointUrl": endpoint,
                        "publicBaseUrl": public_base_url, "objectPrefix": package_prefix(record),
                        "expiresAt": timestamp(GRANT_SECONDS), "credentials": credentials, "uploadMode": mode})

    @app.post("/api/v1/local-packaging-sessions/<session_id>/upload-url")
    def upload_url(session_id):
        record, error = authorized(session_id)
        if error:
            return error
        if record.get("uploadMode") != "presigned-urls":
            return problem(409, "This Packaging Session uploads with temporary credentials.")
        body = request.get_json(silent=True) or {}
        path, length, checksum = body.get("relativePath"), body.get("byteLength"), body.get("checksumSha256")
        content_type = body.get("contentType") or "application/octet-stream"
        if not safe_path(path) or not isinstance(length, int) or length < 0 or not SHA256_HEX.match(str(checksum)):
            return problem(400, "An upload URL needs a relative path, a byte length and a SHA-256.")
        key = f"{package_prefix(record)}/{path}"
        url = s3.generate_presigned_url(
            "put_object", ExpiresIn=URL_SECONDS,
            Params={"Bucket": BUCKET, "Key": key, "ContentType": content_type, "Metadata": {"sha256": checksum}})
        return jsonify({"method": "PUT", "uploadUrl": url,
                        "headers": {"Content-Type": content_type, "x-amz-meta-sha256": checksum},
                        "objectPath": key, "publicUrl": f"{public_base_url}/{key}",
                        "expiresAt": timestamp(URL_SECONDS)})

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
                stored = s3.get_object(Bucket=BUCKET, Key=f"{prefix}/{path}")["Body"].read()
            except s3.exceptions.NoSuchKey:
                return problem(422, f"The object {path} was not uploaded.")
            if len(stored) != length or hashlib.sha256(stored).hexdigest() != checksum:
                return problem(422, f"The stored object {path} does not match its byte length and SHA-256.")
            inventory[path] = (length, checksum)

        completion = record.get("completion") or {}
        outputs = []
        for output in record["session"].get("packageOutputs") or [None]:
            named = completion_manifests(completion, output)
            if not named:
                return problem(422, "The completed Packaging Session names no manifest.")
            manifest_urls = {}
            for kind, path in named.items():
                if path not in inventory:
                    return problem(422, f"The manifest {path} named by the completed session was not uploaded.")
                text = read_manifest(s3, prefix, path, inventory)
                if not any(kid in text or kid.replace("-", "") in text for kid in declared_kids(output or record["session"])):
                    return problem(422, f"The manifest {path} carries none of the session's key IDs.")
                manifest_urls[kind] = f"{public_base_url}/{prefix}/{path}"
            source = output or record["session"]
            outputs.append({"outputId": (output or {}).get("outputId") or source.get("packageOutputId") or source["id"],
                            "packagingFormat": source.get("packagingFormat"),
                            "encryptionKeySetId": (output or {}).get("encryptionKeySetId"),
                            "drmSystems": source.get("drmSystems") or [],
                            "manifestUrls": manifest_urls})

        listing = "".join(f"{path}\t{length}\t{checksum}\n" for path, (length, checksum) in sorted(inventory.items()))
        result = {"status": "published", "provider": "s3-compatible", "bucketName": BUCKET,
                  "objectPrefix": prefix, "objectCount": len(inventory),
                  "totalBytes": sum(length for length, _ in inventory.values()),
                  "inventorySha256": hashlib.sha256(listing.encode()).hexdigest(),
                  "publishedAt": timestamp(), "outputs": outputs}
        with state.lock:
            state.uploads[record["session"]["id"]]["published"] = result
        return jsonify(result)


def read_manifest(s3, prefix, path, inventory):
    """A stored manifest's text in lower case; an HLS master playlist brings the stored media
    playlists it names, which hold the key lines."""
    def read(name):
        return s3.get_object(Bucket=BUCKET, Key=f"{prefix}/{name}")["Body"].read().decode("utf-8", "replace")
    text = read(path)
    if path.endswith(".m3u8"):
        for line in text.splitlines():
            name = posixpath.normpath(posixpath.join(posixpath.dirname(path), line.strip()))
            if line and not line.startswith("#") and name in inventory:
                text += read(name)
    return text.lower()


def safe_path(path):
    """A relative object path with forward slashes and no empty, '.' or '..' segment."""
    return (isinstance(path, str) and path and "\\" not in path
            and all(part not in ("", ".", "..") for part in path.split("/")))


def declared_kids(source):
    """The key IDs of a session or package output, lowercase with hyphens."""
    return {str(uuid.UUID(key["keyId"])) for key in source.get("keys") or []}


def completion_manifests(completion, output):
    """The manifests the completion names for one output (or for the whole session when it has
    no outputs), keyed by kind; the packager reports them relative to the uploaded folder."""
    named = dict(completion.get("manifestPaths") or {})
    if output is not None:
        named = next((dict(reported.get("manifestPaths") or {}) for reported in completion.get("outputs") or []
                      if str(reported.get("outputId")) == str(output.get("outputId"))), {})
    elif not named and completion.get("manifestPath"):
        named["dash" if completion["manifestPath"].endswith(".mpd") else "hls"] = completion["manifestPath"]
    return {kind: str(path).replace("\\", "/").removeprefix("./") for kind, path in named.items()}
