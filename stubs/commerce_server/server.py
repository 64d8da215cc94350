"""Stand-in for the game's local test-shop server, which is not in this repository: a small working
replacement with only what MackTier.exe calls. Started as
python -m commerce_server.server --port N --database FILE --ready-file FILE --session-seconds N
with the token in MACK_TIER_SHOP_TOKEN, it serves GET /v1/wallet on 127.0.0.1 from a SQLite wallet
and writes the ready file once it listens."""
import argparse
import json
import os
import sqlite3
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ITEMS = ("hammer", "mallet", "bomb", "wrench")


def read_wallet(database):
    """Returns the inventory and owned counts, creating the wallet at 0 on first use."""
    with sqlite3.connect(database) as connection:
        connection.execute("CREATE TABLE IF NOT EXISTS wallet (item TEXT PRIMARY KEY, "
                           "inventory INTEGER NOT NULL, owned INTEGER NOT NULL)")
        connection.executemany("INSERT OR IGNORE INTO wallet VALUES (?, 0, 0)",
                               [(item,) for item in ITEMS])
        rows = connection.execute("SELECT item, inventory, owned FROM wallet").fetchall()
    connection.close()
    return {row[0]: row[1] for row in rows}, {row[0]: row[2] for row in rows}


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--database", required=True)
    parser.add_argument("--ready-file", required=True)
    parser.add_argument("--session-seconds", type=int, required=True)
    options = parser.parse_args()
    token = os.environ["MACK_TIER_SHOP_TOKEN"]
    read_wallet(options.database)
    started = time.monotonic()

    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            if self.path != "/v1/wallet":
                return self.send_error(404)
            if (self.headers.get("Authorization") != "Bearer " + token or
                    time.monotonic() - started >= options.session_seconds):
                return self.send_error(401)
            inventory, owned = read_wallet(options.database)
            body = json.dumps({"mode": "sandbox", "currency": "EUR", "real_money": False,
                               "inventory": inventory, "owned_inventory": owned}).encode()
            self.send_response(200)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def log_message(self, *arguments):
            pass

    server = ThreadingHTTPServer(("127.0.0.1", options.port), Handler)
    # Written under another name and renamed, so the launcher never reads a half-written file.
    with open(options.ready_file + ".tmp", "w", encoding="utf-8") as ready:
        json.dump({"mode": "sandbox", "host": "127.0.0.1", "port": server.server_address[1]}, ready)
    os.replace(options.ready_file + ".tmp", options.ready_file)
    server.serve_forever()


if __name__ == "__main__":
    main()
