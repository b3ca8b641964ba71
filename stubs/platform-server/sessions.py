"""Packaging-session routes of the MISAVEX platform stand-in.

Stands in for the platform's packaging sessions, their CPIX key service, Fully Customized session
creation, content-name availability and the managed-storage preflight. Keys are real random
16-byte keys made on the first CPIX exchange of a key ID and kept for that key ID.

Session record, kept in `state.sessions[<session id, lowercase with hyphens>]` (read under state.lock):
    {"session": <PackagingSession JSON as GET .../local-packaging-sessions/{id} returns it>,
     "token": <Packaging Access Token (Bearer)>,
     "keys": {<key id, lowercase with hyphens>: <16 key bytes>},   # filled by CPIX exchanges
     "uploadMode": "temporary-credentials" | "presigned-urls",
     "siteId": <environment site id>,
     "completion": None | <body of POST .../complete>,
     "kmsQueryParams": [<query string of each CPIX exchange>]}
session["status"]: "created" when created (the only startable status), "packaging" from the first
CPIX exchange, then "completed" (POST complete) or "failed" (POST fail); "expired" once
tokenExpiresAt has passed.

Creating a guided session (the MISAVEX console that does this is not part of the project):
    POST /stand-in/packaging-sessions
    headers X-MISAVEX-Client-Id / X-MISAVEX-Client-Secret of the environment
    body (every field optional):
      {"contentId": "content-<random>", "contentTitle": <contentId>,
       "packagingFormat": "cmaf-cbcs" | "dash-cenc" | "hls-fairplay",
       "encryptionScheme": "cbcs" | "cenc"            (default: cenc for dash-cenc, else cbcs),
       "drmSystems": ["widevine", "playready", "fairplay", "wiseplay"]  (default by format),
       "trackTypes": ["audio", "video_full_hd"]      (default: the renditions' tracks + audio),
       "encryptAudio": true                           (false: no audio key),
       "encodingConfiguration": null | {"inputMode": "encode-source" | "pre-encoded" | "encode-audio",
            "videoCodec", "audioCodec", "audioBitrateKbps", "encodingPreset", "allowUpscale",
            "renditions": [<rendition object> | "sd" | "hd" | "full-hd" | "uhd" | "uhd2"],
            "rateControl", "segmentDuration"},
       "packageOutputs": null | [{"packagingFormat", "encryptionScheme", "drmSystems", "trackTypes",
            "keyTrackTypes", "relativeOutputPath", "encryptAudio"}],
       "uploadMode": "temporary-credentials" | "presigned-urls"}
    answers 201 {"sessionId": <uuid>, "packagingAccessToken": <one-time token>}
"""
import base64
import datetime
import secrets
import uuid
import xml.etree.ElementTree as ET
from urllib.parse import parse_qsl

from flask import Response, jsonify, request

from state import problem

API = "/api/v1/local-packaging-sessions"
TOKEN_HOURS = 24
TRACK_TYPES = ("audio", "video_sd", "video_hd", "video_full_hd", "video_uhd1", "video_uhd2")
DRM_SYSTEMS = {"widevine": "edef8ba9-79d6-4ace-a3c8-27dcd51d21ed",
               "playready": "9a04f079-9840-4286-ab92-e65be0885f95",
               "fairplay": "94ce86fb-07ff-4f43-adb8-93d2fa968ca2",
               "wiseplay": "3d5e6d35-9b9a-41e8-b843-dd3c6e72c42c"}
FORMATS = {"dash-cenc": ("cenc", ["widevine", "playready"]),
           "hls-fairplay": ("cbcs", ["fairplay"]),
           "cmaf-cbcs": ("cbcs", ["widevine", "playready", "fairplay"])}
CUSTOMIZED_FORMATS = {"dash": "dash-cenc", "hls": "hls-fairplay", "cmaf": "cmaf-cbcs"}
STANDARD_RENDITIONS = {  # tier: (label, width, height, trackType, target kbps, max kbps, max fps)
    "sd": ("SD 480p", 854, 480, "video_sd", 1200, 1800, 30),
    "hd": ("HD 720p", 1280, 720, "video_hd", 2500, 3500, 30),
    "full-hd": ("Full HD 1080p", 1920, 1080, "video_hd", 5000, 7000, 30),
    "uhd": ("UHD 2160p", 3840, 2160, "video_uhd1", 15000, 22000, 60),
    "uhd2": ("UHD2 8K 4320p", 7680, 4320, "video_uhd2", 50000, 75000, 60)}
CPIX = "urn:dashif:org:cpix"
PSKC = "urn:ietf:params:xml:ns:keyprov:pskc"


class BadRequest(ValueError):
    """A request the stand-in refuses with 400 and this message as the problem title."""


def find_session(state, session_id):
    """The session record for an id in any UUID form, or None."""
    try:
        key = str(uuid.UUID(str(session_id)))
    except ValueError:
        return None
    with state.lock:
        return state.sessions.get(key)


def bearer_ok(record):
    """True when the current request carries the session's Packaging Access Token."""
    header = request.headers.get("Authorization", "")
    return header.startswith("Bearer ") and secrets.compare_digest(header[7:].strip(), record["token"])


def timestamp(moment):
    return moment.astimezone(datetime.timezone.utc).isoformat().replace("+00:00", "Z")


def string_list(value, name, allowed=None):
    if value is None:
        return None
    if not isinstance(value, list) or not all(isinstance(item, str) for item in value):
        raise BadRequest(f"{name} must be a list of strings.")
    items = [item.strip().lower() for item in value]
    bad = [item for item in items if allowed is not None and item not in allowed]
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


def expand_renditions(configuration):
    """Tier names in `renditions` become the standard rendition of that tier."""
    renditions = []
    for item in configuration.get("renditions") or []:
        if isinstance(item, str):
            tier = item.strip().lower().replace("_", "-")
            if tier not in STANDARD_RENDITIONS:
                raise BadRequest(f"Unknown rendition tier {item}.")
            label, width, height, track, target, maximum, fps = STANDARD_RENDITIONS[tier]
            item = {"tier": tier, "label": label, "width": width, "height": height, "trackType": track,
                    "targetBitrateKbps": target, "maxBitrateKbps": maximum, "maxFrameRate": fps}
        renditions.append(item)
    return {"videoCodec": "h264", "audioCodec": "aac", "audioBitrateKbps": 128, "encodingPreset": "balanced",
            "allowUpscale": False, "rateControl": "predictable-bitrate", "segmentDuration": 4.0,
            **configuration, "renditions": renditions}


def new_session(state, content_id, title, outputs, mode, encoding=None, customized=None,
                several_outputs=False, upload_mode="temporary-credentials"):
    """Stores a new session record and returns it."""
    first = outputs[0]
    session = {"id": str(uuid.uuid4()), "contentId": content_id, "contentTitle": title,
               "packagingFormat": first["packagingFormat"], "encryptionScheme": first["encryptionScheme"],
               "drmSystems": first["drmSystems"], "keys": first["keys"],
               # A session without listed outputs declares only its key tracks (its single output's keys).
               "trackTypes": first["trackTypes"] if several_outputs else first["keyTrackTypes"],
               "status": "created",
               "tokenExpiresAt": timestamp(datetime.datetime.now(datetime.timezone.utc)
                                           + datetime.timedelta(hours=TOKEN_HOURS)),
               "errorCode": None, "errorMessage": None,
               "packageOutputId": None if several_outputs else first["outputId"],
               "encodingConfiguration": encoding,
               "packageOutputs": outputs if several_outputs else None,
               "packagingMode": mode, "customizedConfiguration": customized}
    record = {"session": session, "token": "mvxpat_" + secrets.token_urlsafe(32), "keys": {},
              "uploadMode": upload_mode, "siteId": state.site_id, "completion": None, "kmsQueryParams": []}
    with state.lock:
        state.sessions[session["id"]] = record
    return record


def current_session(record):
    """The session JSON, marked expired once its token time has passed."""
    session = record["session"]
    expires = datetime.datetime.fromisoformat(session["tokenExpiresAt"].replace("Z", "+00:00"))
    if session["status"] in ("created", "packaging") and expires <= datetime.datetime.now(datetime.timezone.utc):
        session["status"] = "expired"
    return session


def session_outputs(session):
    """The outputs keyed by output id; a single-output session answers on its own id and the
    session-wide route (key None)."""
    if session.get("packageOutputs"):
        return {output["outputId"]: output for output in session["packageOutputs"]}
    single = {"outputId": session.get("packageOutputId"), "encryptionScheme": session["encryptionScheme"],
              "keys": session["keys"], "drmSystems": session["drmSystems"]}
    return {None: single, session.get("packageOutputId"): single}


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
    try:
        return str(uuid.UUID(str(value)))
    except ValueError:
        raise BadRequest(f"The CPIX request names an invalid KID: {value}.")


def cpix_response(content_id, output, keys):
    """The CPIX document carrying the keys of one output in clear PSKC values."""
    ET.register_namespace("cpix", CPIX)
    ET.register_namespace("pskc", PSKC)
    root = ET.Element(f"{{{CPIX}}}CPIX", {"contentId": content_id or "", "version": "2.3"})
    key_list = ET.SubElement(root, f"{{{CPIX}}}ContentKeyList")
    for declared in output["keys"]:
        kid = str(uuid.UUID(declared["keyId"]))
        element = ET.SubElement(key_list, f"{{{CPIX}}}ContentKey",
                                {"kid": kid, "commonEncryptionScheme": output["encryptionScheme"]})
        secret = ET.SubElement(ET.SubElement(element, f"{{{CPIX}}}Data"), f"{{{PSKC}}}Secret")
        ET.SubElement(secret, f"{{{PSKC}}}PlainValue").text = base64.b64encode(keys[kid]).decode()
    systems = ET.SubElement(root, f"{{{CPIX}}}DRMSystemList")
    for name in output["drmSystems"]:
        for declared in output["keys"]:
            ET.SubElement(systems, f"{{{CPIX}}}DRMSystem",
                          {"kid": str(uuid.UUID(declared["keyId"])), "systemId": DRM_SYSTEMS[name]})
    rules = ET.SubElement(root, f"{{{CPIX}}}ContentKeyUsageRuleList")
    for declared in output["keys"]:
        rule = ET.SubElement(rules, f"{{{CPIX}}}ContentKeyUsageRule",
                             {"kid": str(uuid.UUID(declared["keyId"])),
                              "intendedTrackType": "AUDIO" if declared["trackType"] == "audio" else "VIDEO"})
        ET.SubElement(rule, f"{{{CPIX}}}LabelFilter", {"label": declared["trackType"]})
    return b'<?xml version="1.0" encoding="UTF-8"?>\n' + ET.tostring(root, encoding="utf-8")


def register(app, state):
    def environment_refusal(body):
        if not state.client_ok():
            return problem(401, "Unknown client id or secret.")
        site = str(body.get("siteId") or "")
        try:
            if str(uuid.UUID(site)) != state.site_id:
                return problem(403, "The client credentials do not belong to this environment.")
        except ValueError:
            return problem(400, "siteId must be the environment's UUID.")
        return None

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
        if not state.client_ok():
            return problem(401, "Unknown client id or secret.")
        body = request.get_json(silent=True) or {}
        try:
            encoding = body.get("encodingConfiguration")
            if encoding is not None:
                encoding = expand_renditions(encoding)
            tracks = body.get("trackTypes")
            if tracks is None:
                tracks = [r.get("trackType") for r in (encoding or {}).get("renditions") or []]
                tracks = list(dict.fromkeys(tracks + ["audio"])) if encoding else ["audio", "video_full_hd"]
            fallback = {"packagingFormat": body.get("packagingFormat") or "cmaf-cbcs",
                        "encryptionScheme": body.get("encryptionScheme"), "drmSystems": body.get("drmSystems"),
                        "trackTypes": tracks, "encryptAudio": body.get("encryptAudio", True)}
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
        response = jsonify({"sessionId": record["session"]["id"], "packagingAccessToken": record["token"]})
        response.status_code = 201
        return response

    @app.post(API + "/customized")
    def create_customized_session():
        body = request.get_json(silent=True) or {}
        refused = environment_refusal(body)
        if refused:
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
            drm = string_list(configuration.get("drmSystems"), "configuration.drmSystems", DRM_SYSTEMS)
            query = configuration.get("kmsQueryParams")
            if query:
                parse_qsl(str(query).lstrip("?"), strict_parsing=True)
            packaging_format = CUSTOMIZED_FORMATS[packaging_type]
            # One key for every track unless the configuration asks for several keys; a single key is
            # bound to the lowest video tier, which the audio borrows.
            key_tracks = tracks if configuration.get("multiKey") or len(tracks) == 1 \
                else [next((t for t in ("video_sd", "video_hd", "video_full_hd") + TRACK_TYPES
                            if t in tracks and t != "audio"), tracks[0])]
            spec = {"packagingFormat": packaging_format, "drmSystems": drm, "trackTypes": tracks,
                    "keyTrackTypes": key_tracks, "encryptAudio": configuration.get("encryptAudio", True)}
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
        response = jsonify({"session": record["session"], "packagingAccessToken": record["token"],
                            "sessionUrl": session_url, "cpixUrl": session_url + "/cpix",
                            "completeUrl": session_url + "/complete", "failUrl": session_url + "/fail"})
        response.status_code = 201
        return response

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
            if query:
                parse_qsl(query, strict_parsing=True)
        except ValueError:
            return problem(400, "The KMS query parameters are not a valid query string.")
        expected_query = ((session.get("customizedConfiguration") or {}).get("kmsQueryParams") or "").lstrip("?")
        if expected_query and sorted(parse_qsl(query)) != sorted(parse_qsl(expected_query)):
            return problem(400, "The KMS query parameters differ from the Packaging Session's configuration.")
        try:
            output = session_outputs(session).get(str(uuid.UUID(output_id)) if output_id else None)
        except ValueError:
            output = None
        if output is None:
            return problem(404, "The Packaging Session has no such package output.")
        try:
            content_id, requested, labels = read_cpix_request(request.get_data())
        except BadRequest as error:
            return problem(400, str(error))
        declared = {str(uuid.UUID(key["keyId"])): key["trackType"] for key in output["keys"]}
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
            record["kmsQueryParams"].append(query)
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
        outputs = session_outputs(record["session"])
        for reported in body.get("outputs") or []:
            if not isinstance(reported, dict) or str(reported.get("outputId")) not in \
                    {str(output_id) for output_id in outputs if output_id}:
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
            record["failure"] = body
        return "", 204

    @app.post(API + "/content-availability")
    def content_availability():
        body = request.get_json(silent=True) or {}
        refused = environment_refusal(body)
        if refused:
            return refused
        content_id = str(body.get("contentId") or "").strip().lower()
        title = str(body.get("contentTitle") or "").strip().lower()
        used_ids, used_titles = set(), set()
        with state.lock:
            for record in state.sessions.values():
                if record.get("siteId") == state.site_id:
                    used_ids.add(str(record["session"].get("contentId") or "").strip().lower())
                    used_titles.add(str(record["session"].get("contentTitle") or "").strip().lower())
            for release in list(getattr(state, "releases", {}).values()):
                if isinstance(release, dict):
                    for name in ("externalContentId", "contentId"):
                        used_ids.add(str(release.get(name) or "").strip().lower())
                    used_titles.add(str(release.get("title") or "").strip().lower())
        used_ids.discard("")
        used_titles.discard("")
        return jsonify({"contentIdAvailable": bool(content_id) and content_id not in used_ids,
                        "titleAvailable": bool(title) and title not in used_titles})

    @app.post("/api/v1/local-packaging-storage/preflight")
    def storage_preflight():
        body = request.get_json(silent=True) or {}
        refused = environment_refusal(body)
        if refused:
            return refused
        estimated = body.get("estimatedBytes")
        if not isinstance(estimated, int) or estimated < 0:
            return problem(400, "estimatedBytes must be a non-negative whole number.")
        connections = (getattr(state, "pdf_catalog", None) or {}).get("storageConnections") or []
        requested = body.get("storageConnectionId")
        connection = next((c for c in connections if requested is None or str(c.get("id")) == str(requested)), None)
        if requested is not None and connection is None:
            return jsonify({"canUpload": False, "code": "storage_connection_not_found",
                            "storageConnectionId": requested, "provider": None, "storageName": None,
                            "availableBytes": None, "estimatedBytes": estimated,
                            "message": "The storage connection is not verified for this environment.",
                            "provisioningRequested": False})
        with state.lock:
            used = sum(int(((upload or {}).get("published") or {}).get("totalBytes") or 0)
                       for upload in state.uploads.values() if isinstance(upload, dict))
        available = max(state.storage_quota_bytes - used, 0)
        fits = estimated <= available
        return jsonify({"canUpload": fits, "code": "ready" if fits else "quota_exceeded",
                        "storageConnectionId": (connection or {}).get("id"),
                        "provider": (connection or {}).get("provider", "s3-compatible"),
                        "storageName": (connection or {}).get("displayName", "MISAVEX managed storage"),
                        "availableBytes": available, "estimatedBytes": estimated,
                        "message": "Storage is ready for this package." if fits
                        else "The estimated package size exceeds the storage available to this environment.",
                        "provisioningRequested": bool(body.get("prepare")) and fits})
