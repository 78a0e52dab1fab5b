# Stand-in for Clearbit's person API: answers GET /v2/combined/find?email=... on 127.0.0.1:8081
# with JSON about the person and the company, computed from the e-mail address; 404 when it has no domain.
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        email = parse_qs(urlparse(self.path).query).get('email', [''])[0]
        name, _, domain = email.partition('@')
        body = json.dumps({'person': {'email': email, 'name': {'fullName': name}},
                           'company': {'domain': domain, 'name': domain.split('.')[0]}}).encode()
        self.send_response(200 if domain else 404)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(('127.0.0.1', 8081), Handler).serve_forever()
