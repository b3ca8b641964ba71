"""In-memory state of the MISAVEX platform stand-in: its one environment, what each area keeps, and
the checks and answers the areas share."""
import secrets
import threading
import uuid
from datetime import datetime, timezone

from flask import jsonify, request


class State:
    def __init__(self, options):
        self.port = options.port
        self.s3_port = options.s3_port
        self.site_id = str(uuid.UUID(options.site_id)) if options.site_id else str(uuid.uuid4())
        self.access_key = options.access_key or "mvx_" + secrets.token_hex(12)
        self.kms_token = options.kms_token or secrets.token_urlsafe(32)
        self.environment_name = options.environment_name
        self.lock = threading.RLock()
        # Each module keeps its own records here, keyed as it needs.
        self.sessions = {}       # sessions.py: packaging sessions by id
        self.uploads = {}        # uploads.py: package prefix and publication by session id
        self.sign_ins = {}       # auth.py: browser sign-ins by id
        self.selections = {}     # updates.py: the selected packager build by platform
        self.releases = {}       # pdf.py: PDF and web releases by id
        self.pdf_contents = {}   # pdf.py: contents by external content ID
        self.pdf_catalog = None  # pdf.py: applications, storage connections, license profiles
        # Bytes of managed storage the environment may fill (storage preflight).
        self.storage_quota_bytes = 50 * 1024 ** 3

    def base_url(self):
        return f"http://127.0.0.1:{self.port}"

    def client_refusal(self):
        """The 401 answer unless the request carries this environment's client id and secret."""
        if (request.headers.get("X-MISAVEX-Client-Id", "").strip() == self.access_key
                and request.headers.get("X-MISAVEX-Client-Secret", "").strip() == self.kms_token):
            return None
        return problem(401, "The Packager Access Key or KMS Token is not valid.")

    def environment_refusal(self, site_id):
        """The answer refusing a request that is not from this environment's client or names another
        site id; None when both are this environment's."""
        refused = self.client_refusal()
        if refused:
            return refused
        site = parse_uuid(site_id)
        if site is None:
            return problem(400, "siteId must be a UUID.")
        if site != self.site_id:
            return problem(403, f"These credentials do not belong to Site ID {site}.")
        return None


def parse_uuid(value):
    """A UUID in any form Python reads, as lowercase with hyphens; None when it is not one."""
    try:
        return str(uuid.UUID(str(value)))
    except ValueError:
        return None


def utc_now():
    return datetime.now(timezone.utc)


def timestamp(moment):
    """An ISO 8601 UTC time such as 2025-01-31T12:00:00Z."""
    return moment.astimezone(timezone.utc).isoformat(timespec="seconds").replace("+00:00", "Z")


def problem(status, title):
    """A problem-details answer, which the clients read as its `title`."""
    response = jsonify({"title": title, "status": status})
    response.status_code = status
    response.content_type = "application/problem+json"
    return response
