"""In-memory state of the MISAVEX platform stand-in: its one environment and what each area keeps."""
import secrets
import threading
import uuid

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
        self.sessions = {}
        self.releases = {}
        self.sign_ins = {}
        self.uploads = {}
        self.update = None
        # PDF and web releases (pdf.py): catalog of options, contents by external ID, test sessions.
        self.pdf_catalog = None
        self.pdf_contents = {}
        self.pdf_sessions = {}
        # Packaging sessions (sessions.py): bytes of managed storage the environment may fill.
        self.storage_quota_bytes = 50 * 1024 ** 3

    def base_url(self):
        return f"http://127.0.0.1:{self.port}"

    def client_ok(self):
        """True when the request carries this environment's client id and secret."""
        return (request.headers.get("X-MISAVEX-Client-Id", "").strip() == self.access_key
                and request.headers.get("X-MISAVEX-Client-Secret", "").strip() == self.kms_token)


def problem(status, title, detail=None):
    """A problem-details answer, which the clients read as `title`, else `detail`."""
    body = {"title": title, "status": status}
    if detail:
        body["detail"] = detail
    response = jsonify(body)
    response.status_code = status
    response.content_type = "application/problem+json"
    return response
