"""Stand-in for the bundled panel server: serves index.html from this folder on 127.0.0.1
until it is killed, and logs each request to standard error."""
import argparse
import functools
import http.server
import os

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, required=True)
parser.add_argument("--no-browser", action="store_true")
args = parser.parse_args()
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=os.path.dirname(__file__))
http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler).serve_forever()
