#!/usr/bin/env python3
# Stand-in for an RFC 3161 timestamp authority (such as http://timestamp.digicert.com), for the tests on 127.0.0.1.
# It answers HTTP POSTs of application/timestamp-query with real timestamp tokens made by `openssl ts -reply`, signed by
# a timestamping certificate (extended key usage timeStamping) issued by a CA made at start in the working folder.
# The CA is not sent and trusted nowhere, so a verifier sees a token whose authority it cannot check.
# usage: tsa.py PORT WORKDIR
import http.server, os, subprocess, sys, tempfile

port, work = int(sys.argv[1]), os.path.abspath(sys.argv[2])
os.makedirs(work, exist_ok=True)

def run(*args):
    subprocess.run(args, check=True, cwd=work, stdout=subprocess.DEVNULL, stderr=subprocess.PIPE)

if not os.path.exists(os.path.join(work, "tsa.pem")):
    with open(os.path.join(work, "tsa.ext"), "w") as f:
        f.write("basicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature\nextendedKeyUsage=critical,timeStamping\n")
    run("openssl", "req", "-x509", "-newkey", "ec", "-pkeyopt", "ec_paramgen_curve:P-256", "-nodes", "-days", "3650",
        "-subj", "/CN=Test Timestamp CA", "-keyout", "ca.key", "-out", "ca.pem")
    run("openssl", "req", "-new", "-newkey", "ec", "-pkeyopt", "ec_paramgen_curve:P-256", "-nodes",
        "-subj", "/CN=Test Timestamp Authority", "-keyout", "tsa.key", "-out", "tsa.csr")
    run("openssl", "x509", "-req", "-in", "tsa.csr", "-CA", "ca.pem", "-CAkey", "ca.key", "-CAcreateserial",
        "-days", "3650", "-extfile", "tsa.ext", "-out", "tsa.pem")
    with open(os.path.join(work, "serial"), "w") as f:
        f.write("01\n")
    with open(os.path.join(work, "tsa.cnf"), "w") as f:
        f.write(f"""[ tsa ]
default_tsa = tsa_config
[ tsa_config ]
dir = {work}
serial = $dir/serial
crypto_device = builtin
signer_cert = $dir/tsa.pem
signer_key = $dir/tsa.key
signer_digest = sha256
default_policy = 1.3.6.1.4.1.4146.2.3
digests = sha256, sha384, sha512
accuracy = secs:1
ordering = no
tsa_name = yes
ess_cert_id_chain = no
ess_cert_id_alg = sha256
""")


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        query = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        if self.headers.get("Content-Type") != "application/timestamp-query":
            self.send_error(415)
            return
        with tempfile.TemporaryDirectory() as folder:
            request, reply = os.path.join(folder, "q.tsq"), os.path.join(folder, "r.tsr")
            with open(request, "wb") as f:
                f.write(query)
            done = subprocess.run(["openssl", "ts", "-reply", "-config", os.path.join(work, "tsa.cnf"),
                                   "-queryfile", request, "-out", reply], cwd=work, capture_output=True)
            if done.returncode != 0:
                self.send_error(400, done.stderr.decode(errors="replace").strip()[:200])
                return
            with open(reply, "rb") as f:
                body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/timestamp-reply")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


http.server.HTTPServer(("127.0.0.1", port), Handler).serve_forever()
