"""Packaging-session routes of the MISAVEX platform stand-in.

Stands in for the platform's packaging sessions, their CPIX key service, Fully Customized session
creation, content-name availability and the managed-storage preflight. Keys are real random
16-byte keys made on the first CPIX exchange of a key ID and kept for that key ID.

Session record, kept in `state.sessions[<session id, lowercase with hyphens>]` (read under state.lock):
    {"session": <PackagingSession JSON as GET .../local-packaging-sessions/{id} returns it>,
     "token": <Packaging Access Token (Bearer)>,
     "expires": <datetime at which the token expires>,
     "outputs": [<package output>],   # the listed outputs, or the one output of a session listing none
     "keys": {<key id, lowercase with hyphens>: <16 key bytes>},   # filled by CPIX exchanges
     "uploadMode": "temporary-credentials" | "presigned-urls",
     "completion": None | <body of POST .../complete>}
session["status"]: "created" when created (the only startable status), "packaging" from the first
CPIX exchange, then "completed" (POST complete) or "failed" (POST fail); "expired" once
tokenExpiresAt has passed.

Creating a guided session (the MISAVEX console that does this is not part of the project):
    POST /stand-in/packaging-sessions
    headers X-MISAVEX-Client-Id / X-MISAVEX-Client-Secret of the environment
    body (every field optional):
      {"contentId": "content-<random>", "contentTitle": <contentId>,
       "packagingFormat": "cmaf-cbcs" | "dash-cenc" | "hls-fairplay",
       "drmSystems": ["widevine", "playready", "fairplay", "wiseplay"]  (default by format),
       "trackTypes": ["audio", "video_full_hd"]      (default: the renditions' tracks + audio),
       "encodingConfiguration": null | {"inputMode": "encode-source" | "pre-encoded" | "encode-audio",
            "videoCodec", "audioCodec", "audioBitrateKbps", "encodingPreset", "allowUpscale",
            "renditions": [{"tier", "label", "width", "height", "trackType", "targetBitrateKbps",
                            "maxBitrateKbps", "maxFrameRate"}],
            "rateControl", "segmentDuration"},
       "packageOutputs": null | [{"packagingFormat", "encryptionScheme", "drmSystems", "trackTypes",
            "keyTrackTypes", "relativeOutputPath", "encryptAudio"}],
       "uploadMode": "temporary-credentials" | "presigned-urls"}
    answers 201 {"sessionId": <uuid>, "packagingAccessToken": <one-time token>}
"""
import base64
import secrets
import uuid
import xml.etree.ElementTree as ET
from datetime import timedelta
from urllib.parse import parse_qsl

from flask import Response, jsonify, request

from state import parse_uuid, problem, timestamp, utc_now

API = "/api/v1/local-packaging-sessions"
TOKEN_LIFETIME = timedelta(hours=24)
TRACK_TYPES = ("audio", "video_sd", "video_hd", "video_full_hd", "video_uhd1", "video_uhd2")
DRM_SYSTEMS = {"widevine": "edef8ba9-79d6-4ace-a3c8-27dcd51d21ed",
               "playready": "9a04f079-9840-4286-ab92-e65be0885f95",
               "fairplay": "94ce86fb-07ff-4f43-adb8-93d2fa968ca2",
               "wiseplay": "3d5e6d35-9b9a-41e8-b843-dd3c6e72c42c"}
FORMATS = {"dash-cenc": ("cenc", ["widevine", "playready"]),
           "hls-fairplay": ("cbcs", ["fairplay"]),
           "cmaf-cbcs": ("cbcs", ["widevine", "playready", "fairplay"])}
CUSTOMIZED_FORMATS = {"dash": "dash-cenc", "hls": "hls-fairplay", "cmaf": "cmaf-cbcs"}
CPIX = "urn:dashif:org:cpix"
PSKC = "urn:ietf:params:xml:ns:keyprov:pskc"


class BadRequest(ValueError):
    """A request the stand-in refuses with 400 and this message as the problem title."""


def find_session(state, session_id):
    """The session record for an id in any UUID form, or None."""
    with state.lock:
        return state.sessions.get(parse_uuid(session_id))


def bearer_ok(record):
    """True when the current request carries the session's Packaging Access Token."""
    header = request.headers.get("Authorization", "")
    return header.startswith("Bearer ") and secrets.compare_digest(header[7:].strip(), record["token"])


def query_pairs(text):
    """The sorted name-value pairs of a query string; ValueError when it is not one."""
    return sorted(parse_qsl((text or "").lstrip("?"), strict_parsing=True))


def string_list(value, name, allowed):
    if value is None:
        return None
    if not isinstance(value, list) or not all(isinstance(item, str) for item in value):
        raise BadRequest(f"{name} must be a list of strings.")
    items = [item.strip().lower() for item in value]
    bad = [item for item in items if item not in allowed]
    if bad or len(set(items)) != len(items):
        raise BadRequest(f"{name} contains an unsupported or repeated value: {', '.join(bad) or 'repeat'}.")
    return items


def make_output(spec, fallback):
    """One package output with fresh key IDs for its key-track types."""
    spec = {**fallback, **{k: v for k, v in spec.items() if v is not None}}
    packaging_format = spec.get("packagingFormat")
    if packaging_format not in FORMATS:
        raise BadRequest("packagingFormat must be dash-cenc, hls-fairplay or cmaf-cbcs.")
    scheme = spec.get("encryptionScheme") or FORMATS[packaging_format][0]
    if scheme not in ("cenc", "cbcs"):
        raise BadRequest("encryptionScheme must be cenc or cbcs.")
    drm = string_list(spec.get("drmSystems"), "drmSystems", DRM_SYSTEMS) or list(FORMATS[packaging_format][1])
    tracks = string_list(spec.get("trackTypes"), "trackTypes", TRACK_TYPES)
    if not tracks:
        raise BadRequest("trackTypes must name at least one track type.")
    encrypt_audio = spec.get("encryptAudio", True) is not False
    key_tracks = string_list(spec.get("keyTrackTypes"), "keyTrackTypes", tracks) \
        or [t for t in tracks if t != "audio" or encrypt_audio]
    return {"outputId": str(uuid.uuid4()), "encryptionKeySetId": str(uuid.uuid4()),
            "externalKeySetId": "keyset-" + secrets.token_hex(8), "packagingFormat": packaging_format,
            "encryptionScheme": scheme, "drmSystems": drm, "trackTypes": tracks, "keyTrackTypes": key_tracks,
            "relativeOutputPath": spec.get("relativeOutputPath") or ".",
            "keys": [{"keyId": str(uuid.uuid4()), "trackType": track} for track in key_tracks],
            "encryptAudio": encrypt_audio}


def new_session(state, content_id, title, outputs, mode, encoding=None, customized=None,
                several_outputs=False, upload_mode="temporary-credentials"):
    """Stores a new session record and returns it."""
    first = outputs[0]
    expires = utc_now() + TOKEN_LIFETIME
    session = {"id": str(uuid.uuid4()), "contentId": content_id, "contentTitle": title,
               "packagingFormat": first["packagingFormat"], "encryptionScheme": first["encryptionScheme"],
               "drmSystems": first["drmSystems"], "keys": first["keys"],
               # A session without listed outputs declares only its key tracks (its single output's keys).
               "trackTypes": first["trackTypes"] if several_outputs else first["keyTrackTypes"],
               "status": "created", "tokenExpiresAt": timestamp(expires),
               "errorCode": None, "errorMessage": None,
               "packageOutputId": None if several_outputs else first["outputId"],
               "encodingConfiguration": encoding,
               "packageOutputs": outputs if several_outputs else None,
               "packagingMode": mode, "customizedConfiguration": customized}
    record = {"session": session, "token": "mvxpat_" + secrets.token_urlsafe(32), "expires": expires,
              "outputs": outputs, "keys": {}, "uploadMode": upload_mode, "completion": None}
    with state.lock:
        state.sessions[session["id"]] = record
    return record


def current_session(record):
    """The session JSON, marked expired once its token time has passed."""
    session = record["session"]
    if session["status"] in ("created", "packaging") and record["expires"] <= utc_now():
        session["status"] = "expired"
    return session


def find_output(record, output_id):
    """The package output an exchange names by its id; the session-wide route (no id) serves the
    single output of a session without listed outputs."""
    if output_id is None:
        return record["outputs"][0] if record["session"]["packageOutputs"] is None else None
    return next((output for output in record["outputs"] if output["outputId"] == parse_uuid(output_id)), None)


def read_cpix_request(body):
    """(contentId, [(kid, scheme)], {kid: label}) of a CPIX request document."""
    if b"<!DOCTYPE" in body.upper() or b"<!ENTITY" in body.upper():
        raise BadRequest("A CPIX request must not carry a document type declaration.")
    try:
        root = ET.fromstring(body)
    except ET.ParseError as error:
        raise BadRequest(f"The CPIX request is not well-formed XML: {error}.")
    if root.tag != f"{{{CPIX}}}CPIX":
        raise BadRequest("The CPIX request root must be cpix:CPIX.")
    keys = []
    for element in root.findall(f"{{{CPIX}}}ContentKeyList/{{{CPIX}}}ContentKey"):
        keys.append((normalize_kid(element.get("kid")), element.get("commonEncryptionScheme")))
    labels = {}
    for rule in root.findall(f"{{{CPIX}}}ContentKeyUsageRuleList/{{{CPIX}}}ContentKeyUsageRule"):
        label = rule.find(f"{{{CPIX}}}LabelFilter")
        labels[normalize_kid(rule.get("kid"))] = (label.get("label") if label is not None else "") or ""
    return root.get("contentId"), keys, labels


def normalize_kid(value):
    kid = parse_uuid(value)
    if kid is None:
        raise BadRequest(f"The CPIX request names an invalid KID: {value}.")
    return kid


def cpix_response(content_id, output, keys):
    """The CPIX document carrying the keys of one output in clear PSKC values."""
    ET.register_namespace("cpix", CPIX)
    ET.register_namespace("pskc", PSKC)
    root = ET.Element(f"{{{CPIX}}}CPIX", {"contentId": content_id or "", "version": "2.3"})
    key_list = ET.SubElement(root, f"{{{CPIX}}}ContentKeyList")
    for declared in output["keys"]:
        element = ET.SubElement(key_list, f"{{{CPIX}}}ContentKey",
                                {"kid": declared["keyId"], "commonEncryptionScheme": output["encryptionScheme"]})
        secret = ET.SubElement(ET.SubElement(element, f"{{{CPIX}}}Data"), f"{{{PSKC}}}Secret")
        ET.SubElement(secret, f"{{{PSKC}}}PlainValue").text = base64.b64encode(keys[declared["keyId"]]).decode()
    systems = ET.SubElement(root, f"{{{CPIX}}}DRMSystemList")
    for name in output["drmSystems"]:
        for declared in output["keys"]:
            ET.SubElement(systems, f"{{{CPIX}}}DRMSystem", {"kid": declared["keyId"], "systemId": DRM_SYSTEMS[name]})
    rules = ET.SubElement(root, f"{{{CPIX}}}ContentKeyUsageRuleList")
    for declared in output["keys"]:
        rule = ET.SubElement(rules, f"{{{CPIX}}}ContentKeyUsageRule",
                             {"kid": declared["keyId"],
                              "intendedTrackType": "AUDIO" if declared["trackType"] == "audio" else "VIDEO"})
        ET.SubElement(rule, f"{{{CPIX}}}LabelFilter", {"label": declared["trackType"]})
    return b'<?xml version="1.0" encoding="UTF-8"?>\n' + ET.tostring(root, encoding="utf-8")


def register(app, state):
    def authorized(session_id):
        """(record, None) for a request with the session's token, else (None, problem)."""
        record = find_session(state, session_id)
        if record is None or not bearer_ok(record):
            return None, problem(401, "The Packaging Access Token is invalid for this Packaging Session.")
        if current_session(record)["status"] == "expired":
            return None, problem(401, "The Packaging Access Token has expired.")
        return record, None

    @app.post("/stand-in/packaging-sessions")
    def create_guided_session():
        if refused := state.client_refusal():
            return refused
        body = request.get_json(silent=True) or {}
        try:
            encoding = body.get("encodingConfiguration")
            if encoding is not None and not isinstance(encoding, dict):
                raise BadRequest("encodingConfiguration must be an object.")
            tracks = body.get("trackTypes")
            if tracks is None:
                tracks = list(dict.fromkeys([r.get("trackType") for r in encoding.get("renditions") or []]
                                            + ["audio"])) if encoding else ["audio", "video_full_hd"]
            fallback = {"packagingFormat": body.get("packagingFormat") or "cmaf-cbcs",
                        "drmSystems": body.get("drmSystems"), "trackTypes": tracks}
            specs = body.get("packageOutputs")
            if specs is not None and (not isinstance(specs, list) or not specs):
                raise BadRequest("packageOutputs must be a non-empty list.")
            outputs = [make_output(spec, fallback) for spec in specs or [{}]]
            upload_mode = body.get("uploadMode") or "temporary-credentials"
            if upload_mode not in ("temporary-credentials", "presigned-urls"):
                raise BadRequest("uploadMode must be temporary-credentials or presigned-urls.")
        except BadRequest as error:
            return problem(400, str(error))
        content_id = str(body.get("contentId") or "content-" + secrets.token_hex(4))
        record = new_session(state, content_id, body.get("contentTitle") or content_id, outputs, "guided",
                             encoding=encoding, several_outputs=specs is not None, upload_mode=upload_mode)
        return jsonify({"sessionId": record["session"]["id"], "packagingAccessToken": record["token"]}), 201

    @app.post(API + "/customized")
    def create_customized_session():
        body = request.get_json(silent=True) or {}
        if refused := state.environment_refusal(body.get("siteId")):
            return refused
        configuration = body.get("configuration")
        content_id = body.get("contentId")
        try:
            if not isinstance(content_id, str) or not content_id.strip() or len(content_id) > 200:
                raise BadRequest("contentId is required (at most 200 characters).")
            if not isinstance(configuration, dict):
                raise BadRequest("configuration is required.")
            packaging_type = configuration.get("packagingType")
            if packaging_type not in CUSTOMIZED_FORMATS:
                raise BadRequest("configuration.packagingType must be dash, hls or cmaf.")
            if not configuration.get("inputs"):
                raise BadRequest("configuration.inputs must name at least one input.")
            tracks = string_list(configuration.get("trackTypes"), "configuration.trackTypes", TRACK_TYPES)
            if not tracks:
                raise BadRequest("configuration.trackTypes must name at least one track type.")
            query_pairs(configuration.get("kmsQueryParams"))
            # One key for every track unless the configuration asks for several keys; a single key is
            # bound to the lowest video tier, which the audio borrows.
            key_tracks = tracks if configuration.get("multiKey") or len(tracks) == 1 \
                else [next((t for t in TRACK_TYPES if t in tracks and t != "audio"), tracks[0])]
            spec = {"packagingFormat": CUSTOMIZED_FORMATS[packaging_type], "drmSystems": configuration.get("drmSystems"),
                    "trackTypes": tracks, "keyTrackTypes": key_tracks,
                    "encryptAudio": configuration.get("encryptAudio", True)}
            outputs = [make_output(spec, {})]
            if configuration.get("packagingProfile") == "maximum-compatibility":
                # A CBCS package for every system, and a CENC DASH package for the DASH systems.
                outputs[0]["relativeOutputPath"] = "cbcs"
                dash_drm = [name for name in outputs[0]["drmSystems"] if name != "fairplay"]
                if dash_drm:
                    outputs.append(make_output({**spec, "packagingFormat": "dash-cenc", "encryptionScheme": "cenc",
                                                "drmSystems": dash_drm, "relativeOutputPath": "cenc"}, {}))
        except BadRequest as error:
            return problem(400, str(error))
        except ValueError:
            return problem(400, "configuration.kmsQueryParams is not a valid query string.")
        record = new_session(state, content_id.strip(), body.get("contentTitle") or content_id.strip(), outputs,
                             "customized", customized=configuration, several_outputs=True)
        session_url = f"{state.base_url()}{API}/{record['session']['id']}"
        return jsonify({"session": record["session"], "packagingAccessToken": record["token"],
                        "sessionUrl": session_url, "cpixUrl": session_url + "/cpix",
                        "completeUrl": session_url + "/complete", "failUrl": session_url + "/fail"}), 201

    @app.get(API + "/<session_id>")
    def get_session(session_id):
        record, refused = authorized(session_id)
        if refused:
            return refused
        with state.lock:
            return jsonify(current_session(record))

    @app.post(API + "/<session_id>/cpix")
    @app.post(API + "/<session_id>/cpix/<output_id>")
    def exchange_cpix(session_id, output_id=None):
        record, refused = authorized(session_id)
        if refused:
            return refused
        session = record["session"]
        query = request.query_string.decode("utf-8", "replace")
        try:
            same_query = query_pairs(query) == query_pairs((session["customizedConfiguration"] or {})
                                                          .get("kmsQueryParams"))
        except ValueError:
            same_query = False
        if not same_query:
            return problem(400, "The KMS query parameters differ from the Packaging Session's configuration.")
        output = find_output(record, output_id)
        if output is None:
            return problem(404, "The Packaging Session has no such package output.")
        try:
            content_id, requested, labels = read_cpix_request(request.get_data())
        except BadRequest as error:
            return problem(400, str(error))
        declared = {key["keyId"]: key["trackType"] for key in output["keys"]}
        if content_id != session["contentId"]:
            return problem(400, "The CPIX request names another content ID.")
        if sorted(kid for kid, _ in requested) != sorted(declared):
            return problem(400, "The CPIX request must name exactly the key IDs declared for this output.")
        if any(scheme not in (None, output["encryptionScheme"]) for _, scheme in requested):
            return problem(400, "The CPIX request names another encryption scheme.")
        if any(labels.get(kid, declared[kid]) != declared[kid] for kid in declared):
            return problem(400, "The CPIX request changes the track binding of a key ID.")
        with state.lock:
            if session["status"] not in ("created", "packaging"):
                return problem(409, f"The Packaging Session is {session['status']}; no keys are issued.")
            session["status"] = "packaging"
            for kid in declared:
                record["keys"].setdefault(kid, secrets.token_bytes(16))
            keys = dict(record["keys"])
        return Response(cpix_response(session["contentId"], output, keys), content_type="application/xml")

    @app.post(API + "/<session_id>/complete")
    def complete_session(session_id):
        record, refused = authorized(session_id)
        if refused:
            return refused
        body = request.get_json(silent=True)
        if not isinstance(body, dict) or not str(body.get("manifestPath") or "").strip():
            return problem(400, "The completion must name the manifest path.")
        if not body.get("packagerVersion") or not body.get("shakaVersion"):
            return problem(400, "The completion must name the packager and Shaka Packager versions.")
        output_ids = {output["outputId"] for output in record["outputs"]}
        if any(not isinstance(reported, dict) or parse_uuid(reported.get("outputId")) not in output_ids
               for reported in body.get("outputs") or []):
            return problem(400, "The completion names a package output of another session.")
        with state.lock:
            session = record["session"]
            if session["status"] != "packaging":
                return problem(409, f"A {session['status']} Packaging Session cannot be completed.")
            session["status"] = "completed"
            record["completion"] = body
        return "", 204

    @app.post(API + "/<session_id>/fail")
    def fail_session(session_id):
        record, refused = authorized(session_id)
        if refused:
            return refused
        body = request.get_json(silent=True) or {}
        with state.lock:
            session = record["session"]
            if session["status"] not in ("created", "packaging"):
                return problem(409, f"A {session['status']} Packaging Session cannot be marked failed.")
            session["status"] = "failed"
            session["errorCode"] = str(body.get("errorCode") or "local_packaging_failed")
            session["errorMessage"] = str(body.get("errorMessage") or "")[:2000]
        return "", 204

    @app.post(API + "/content-availability")
    def content_availability():
        body = request.get_json(silent=True) or {}
        if refused := state.environment_refusal(body.get("siteId")):
            return refused
        content_id = str(body.get("contentId") or "").strip().lower()
        title = str(body.get("contentTitle") or "").strip().lower()
        with state.lock:
            named = [(record["session"]["contentId"], record["session"]["contentTitle"])
                     for record in state.sessions.values()]
            named += [(release["externalContentId"], release["title"]) for release in state.releases.values()]
        used_ids = {str(used).strip().lower() for used, _ in named}
        used_titles = {str(used).strip().lower() for _, used in named}
        return jsonify({"contentIdAvailable": bool(content_id) and content_id not in used_ids,
                        "titleAvailable": bool(title) and title not in used_titles})

    @app.post("/api/v1/local-packaging-storage/preflight")
    def storage_preflight():
        body = request.get_json(silent=True) or {}
        if refused := state.environment_refusal(body.get("siteId")):
            return refused
        estimated = body.get("estimatedBytes")
        if not isinstance(estimated, int) or estimated < 0:
            return problem(400, "estimatedBytes must be a non-negative whole number.")
        # Without a connection id the package goes to the managed storage (uploads.py); a named
        # connection must be one of the environment's storage connections (pdf.py).
        requested = body.get("storageConnectionId")
        connection = {"id": None, "provider": "s3-compatible", "displayName": "MISAVEX managed storage"}
        if requested is not None:
            connection = next((c for c in state.pdf_catalog["storageConnections"]
                               if c["id"] == parse_uuid(requested)), None)
        if connection is None:
            return jsonify({"canUpload": False, "code": "storage_connection_not_found",
                            "storageConnectionId": requested, "provider": None, "storageName": None,
                            "availableBytes": None, "estimatedBytes": estimated,
                            "message": "The storage connection is not verified for this environment.",
                            "provisioningRequested": False})
        with state.lock:
            used = sum(upload["published"]["totalBytes"] for upload in state.uploads.values() if "published" in upload)
        available = max(state.storage_quota_bytes - used, 0)
        fits = estimated <= available
        return jsonify({"canUpload": fits, "code": "ready" if fits else "quota_exceeded",
                        "storageConnectionId": connection["id"], "provider": connection["provider"],
                        "storageName": connection["displayName"],
                        "availableBytes": available, "estimatedBytes": estimated,
                        "message": "Storage is ready for this package." if fits
                        else "The estimated package size exceeds the storage available to this environment.",
                        "provisioningRequested": bool(body.get("prepare")) and fits})
