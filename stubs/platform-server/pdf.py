"""PDF and web release routes of the MISAVEX platform stand-in.

Stands in for the platform's protected-document release service under
`api/v1/safe-environment/environments/{siteId}`: the packaging options of the environment
(applications, storage connections and license profiles, kept in memory), release provisioning
that makes a fresh 256-bit release key and returns it encrypted to the caller's RSA public key
(RSA-OAEP-SHA256), the upload of an encrypted file (the hash is recomputed, the header is parsed
the way PdfPackage writes it, and every chunk is authenticated with the release key), and
short-lived test bootstrap sessions for a published release.
"""
import base64
import hashlib
import re
import secrets
import struct
import uuid
from datetime import timedelta

from cryptography.exceptions import InvalidTag
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import padding, rsa
from cryptography.hazmat.primitives.ciphers.aead import AESGCM
from flask import jsonify, request

from state import parse_uuid, problem, timestamp, utc_now

PREFIX = "/api/v1/safe-environment/environments/<site_id>"

# The package format (see PdfPackage): a 64-byte header, then 64 KiB chunks each followed by a
# 16-byte AES-256-GCM tag; the header is every chunk's associated data.
HEADER_BYTES = 64
CHUNK_BYTES = 64 * 1024
TAG_BYTES = 16
MAX_PLAINTEXT = 128 * 1024 * 1024
SIGNATURES = {"document": b"MVXPDF1\0", "web": b"MVXWEB1\0"}
MAX_CIPHERTEXT = HEADER_BYTES + MAX_PLAINTEXT + (MAX_PLAINTEXT // CHUNK_BYTES) * TAG_BYTES
BOOTSTRAP_LIFETIME = timedelta(minutes=10)


def ciphertext_length(plaintext):
    chunks = max(1, -(-plaintext // CHUNK_BYTES))
    return HEADER_BYTES + plaintext + chunks * TAG_BYTES


def read_header(data, kind):
    """Parses the clear header; returns (contentId, releaseId, plaintextBytes) or raises ValueError."""
    if len(data) < HEADER_BYTES:
        raise ValueError("The file is shorter than a package header.")
    header = data[:HEADER_BYTES]
    if header[:8] != SIGNATURES[kind]:
        raise ValueError("The file is not a protected package of this release's kind.")
    content_id = uuid.UUID(bytes=header[8:24])
    release_id = uuid.UUID(bytes=header[24:40])
    (plaintext,) = struct.unpack(">q", header[40:48])
    (chunk_size,) = struct.unpack(">i", header[48:52])
    (reserved,) = struct.unpack(">i", header[60:64])
    if plaintext < 0 or plaintext > MAX_PLAINTEXT or chunk_size != CHUNK_BYTES or reserved != 0:
        raise ValueError("Unsupported package header.")
    return content_id, release_id, plaintext


def authenticate(data, key, plaintext):
    """Opens every chunk under the release key; raises InvalidTag on any changed byte."""
    header = data[:HEADER_BYTES]
    aead = AESGCM(key)
    offset = HEADER_BYTES
    for index in range(max(1, -(-plaintext // CHUNK_BYTES))):
        size = min(CHUNK_BYTES, plaintext - index * CHUNK_BYTES)
        nonce = header[52:60] + struct.pack(">I", index)
        aead.decrypt(nonce, data[offset:offset + size + TAG_BYTES], header)
        offset += size + TAG_BYTES


def load_public_key(pem):
    """The caller's RSA public key (SubjectPublicKeyInfo PEM, at least 2048 bits) or None."""
    if not isinstance(pem, str) or len(pem) > 8192:
        return None
    try:
        key = serialization.load_pem_public_key(pem.encode("ascii"))
    except (ValueError, TypeError, UnicodeEncodeError):
        return None
    return key if isinstance(key, rsa.RSAPublicKey) and key.key_size >= 2048 else None


def make_catalog():
    """The environment's applications, storage connections and license profiles."""
    created = timestamp(utc_now())
    document_app = {"id": str(uuid.uuid4()), "displayName": "Protected PDF viewer",
                    "policyMode": "view-only", "policyVersion": 1, "kind": "document"}
    web_app = {"id": str(uuid.uuid4()), "displayName": "Protected web viewer",
               "policyMode": "web-view-only", "policyVersion": 1, "kind": "web"}
    profiles = [
        {"id": str(uuid.uuid4()), "profileId": str(uuid.uuid4()), "version": 1, "name": "PDF viewing, 1 hour",
         "applicationId": document_app["id"], "licenseSeconds": 3600, "createdAt": created},
        {"id": str(uuid.uuid4()), "profileId": str(uuid.uuid4()), "version": 1, "name": "Web viewing, 1 hour",
         "applicationId": web_app["id"], "licenseSeconds": 3600, "createdAt": created},
    ]
    storage = [{"id": str(uuid.uuid4()), "displayName": "Stand-in private storage", "provider": "s3"}]
    return {"applications": [document_app, web_app], "licenseProfiles": profiles, "storageConnections": storage}


def register(app, state):
    state.pdf_catalog = make_catalog()

    def application(app_id):
        return next((a for a in state.pdf_catalog["applications"] if a["id"] == app_id), None)

    def public(app_record):
        return {k: v for k, v in app_record.items() if k != "kind"}

    @app.get(PREFIX + "/packaging-options")
    def pdf_packaging_options(site_id):
        if refused := state.environment_refusal(site_id):
            return refused
        include_web = request.args.get("includeWeb") == "true"
        catalog = state.pdf_catalog
        apps = [a for a in catalog["applications"] if include_web or a["kind"] == "document"]
        ids = {a["id"] for a in apps}
        body = {"publicationAvailable": True, "applications": [public(a) for a in apps],
                "webPackagingAvailable": include_web}
        if request.args.get("includeStorage") == "true":
            body["storageConnections"] = catalog["storageConnections"]
        if request.args.get("includeProfiles") == "true":
            body["licenseProfiles"] = [p for p in catalog["licenseProfiles"] if p["applicationId"] in ids]
        return jsonify(body)

    @app.post(PREFIX + "/pdf-releases")
    def pdf_provision_release(site_id):
        if refused := state.environment_refusal(site_id):
            return refused
        body = request.get_json(silent=True)
        if not isinstance(body, dict):
            return problem(400, "A JSON body is required.")
        kind = "web" if body.get("contentKind") == "web" else "document"
        if body.get("contentKind") not in (None, "web"):
            return problem(400, "Unknown content kind.")
        app_record = application(parse_uuid(body.get("applicationId")))
        if app_record is None or app_record["kind"] != kind:
            return problem(422, "Choose an application of this environment for this content kind.")
        title, external_id = body.get("title"), body.get("contentId")
        if not isinstance(title, str) or not title.strip() or len(title) > 300:
            return problem(422, "A title of at most 300 characters is required.")
        if not isinstance(external_id, str) or not external_id.strip() or len(external_id) > 200:
            return problem(422, "A content ID of at most 200 characters is required.")
        profile_id = body.get("licenseProfileId")
        if profile_id is not None:
            profile_id = parse_uuid(profile_id)
            if not any(p["id"] == profile_id and p["applicationId"] == app_record["id"]
                       for p in state.pdf_catalog["licenseProfiles"]):
                return problem(422, "The license profile does not belong to this application.")
        elif kind == "web":
            return problem(422, "A web bundle needs a license profile.")
        device_key = load_public_key(body.get("devicePublicKeyPem"))
        if device_key is None:
            return problem(422, "An RSA public key (SubjectPublicKeyInfo PEM, 2048 bits or more) is required.")

        release_key = secrets.token_bytes(32)
        with state.lock:
            content = state.pdf_contents.get(external_id)
            if content is None:
                content = {"id": str(uuid.uuid4()), "kind": kind}
                state.pdf_contents[external_id] = content
            elif content["kind"] != kind:
                return problem(409, "This content ID already belongs to another content kind.")
            release_id = str(uuid.uuid4())
            state.releases[release_id] = {
                "id": release_id, "contentId": content["id"], "externalContentId": external_id,
                "applicationId": app_record["id"], "licenseProfileId": profile_id, "kind": kind,
                "title": title, "key": release_key, "fileSha256": None,
            }
        encrypted = device_key.encrypt(release_key, padding.OAEP(
            mgf=padding.MGF1(algorithm=hashes.SHA256()), algorithm=hashes.SHA256(), label=None))
        return jsonify({"contentId": content["id"], "releaseId": release_id,
                        "encryptedKeyBase64": base64.b64encode(encrypted).decode("ascii")}), 201

    @app.put(PREFIX + "/pdf-releases/<release_id>/file")
    def pdf_upload_file(site_id, release_id):
        if refused := state.environment_refusal(site_id):
            return refused
        with state.lock:
            release = state.releases.get(parse_uuid(release_id))
        if release is None:
            return problem(404, "Unknown release.")
        digest = request.headers.get("X-MISAVEX-PDF-SHA256", "")
        if not re.fullmatch(r"[0-9a-f]{64}", digest):
            return problem(400, "X-MISAVEX-PDF-SHA256 must be the lowercase hex SHA-256 of the file.")
        storage_id = request.headers.get("X-MISAVEX-Storage-Connection-Id")
        if storage_id is not None and not any(s["id"] == parse_uuid(storage_id)
                                              for s in state.pdf_catalog["storageConnections"]):
            return problem(422, "Unknown storage connection.")
        if request.content_length is None or request.content_length > MAX_CIPHERTEXT:
            return problem(413, "The encrypted file is missing its length or exceeds the limit.")
        data = request.get_data(cache=False)
        if len(data) != request.content_length:
            return problem(400, "The upload is incomplete.")
        actual = hashlib.sha256(data).hexdigest()
        if actual != digest:
            return problem(422, "The file does not match its SHA-256.")
        try:
            content_id, header_release, plaintext = read_header(data, release["kind"])
        except ValueError as error:
            return problem(422, str(error))
        if str(content_id) != release["contentId"] or str(header_release) != release["id"]:
            return problem(422, "The file carries another content or release identity.")
        if len(data) != ciphertext_length(plaintext):
            return problem(422, "The file length does not match its header.")
        try:
            authenticate(data, release["key"], plaintext)
        except InvalidTag:
            return problem(422, "The file failed authentication under the release key.")
        with state.lock:
            if release["fileSha256"] not in (None, actual):
                return problem(409, "This release already holds another file.")
            release["fileSha256"] = actual
        response = jsonify({"contentId": release["contentId"], "releaseId": release["id"],
                            "plaintextBytes": plaintext, "ciphertextBytes": len(data),
                            "ciphertextSha256": actual})
        response.headers["Content-Location"] = (
            f"{state.base_url()}/api/v1/safe-environment/environments/{state.site_id}"
            f"/pdf-releases/{release['id']}/file")
        return response

    @app.post(PREFIX + "/sessions")
    def pdf_bootstrap_session(site_id):
        if refused := state.environment_refusal(site_id):
            return refused
        body = request.get_json(silent=True)
        if not isinstance(body, dict):
            return problem(400, "A JSON body is required.")
        app_record = application(parse_uuid(body.get("applicationId")))
        with state.lock:
            release = state.releases.get(parse_uuid(body.get("releaseId")))
        if app_record is None or release is None or release["applicationId"] != app_record["id"]:
            return problem(404, "Unknown application or release.")
        if release["fileSha256"] is None:
            return problem(409, "The release has no verified file yet; publish it first.")
        subject = body.get("subject")
        if not isinstance(subject, str) or not subject.strip():
            return problem(422, "A subject is required.")
        if load_public_key(body.get("devicePublicKeyPem")) is None:
            return problem(422, "An RSA public key (SubjectPublicKeyInfo PEM, 2048 bits or more) is required.")
        seconds = next((p["licenseSeconds"] for p in state.pdf_catalog["licenseProfiles"]
                        if p["id"] == release["licenseProfileId"]), 3600)
        return jsonify({"sessionId": str(uuid.uuid4()), "sessionToken": secrets.token_urlsafe(32),
                        "challenge": base64.b64encode(secrets.token_bytes(32)).decode("ascii"),
                        "expiresAt": timestamp(utc_now() + BOOTSTRAP_LIFETIME),
                        "safePolicy": {"policyMode": app_record["policyMode"],
                                       "policyVersion": app_record["policyVersion"],
                                       "allowPrint": False, "allowCopy": False, "allowScreenCapture": False,
                                       "visibleWatermark": True, "licenseSeconds": seconds}}), 201
