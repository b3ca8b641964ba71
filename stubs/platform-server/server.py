#!/usr/bin/env python3
"""Stand-in for the MISAVEX platform server (and its sign-in service), for local runs and tests.

A small working replacement written from the client calls in this repository: it keeps its state in
memory, serves one environment (site id, client id and secret) on 127.0.0.1, and runs an
S3-compatible storage (moto) on a second loopback port for upload grants. Each area of the API
lives in its own module, registered below.
"""
import argparse

from flask import Flask

import auth
import pdf
import sessions
import updates
import uploads
from state import State


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--s3-port", type=int, default=0, help="port of the S3 stand-in (0: any free port)")
    parser.add_argument("--site-id", help="environment site id (default: a new one)")
    parser.add_argument("--access-key", help="environment client id (default: a new one)")
    parser.add_argument("--kms-token", help="environment client secret (default: a new one)")
    parser.add_argument("--environment-name", default="Local stand-in")
    options = parser.parse_args()

    state = State(options)
    app = Flask(__name__)
    for module in (auth, sessions, pdf, uploads, updates):
        module.register(app, state)
    print(f"MISAVEX platform stand-in on http://127.0.0.1:{options.port} "
          f"site {state.site_id} client {state.access_key}", flush=True)
    app.run(host="127.0.0.1", port=options.port, threaded=True)


if __name__ == "__main__":
    main()
