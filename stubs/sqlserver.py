# Stand-in for Microsoft SQL Server: speaks the part of TDS that Mono's SqlClient uses (prelogin, login,
# SQL batch, sp_executesql RPC) on 127.0.0.1:1433 and runs each statement in an in-memory SQLite database.
import os, re, socketserver, sqlite3, struct, threading
from struct import pack, unpack_from

COLLATION = b'\x09\x04\xd0\x00\x34'
db = sqlite3.connect(':memory:', check_same_thread=False, isolation_level=None)
schema = open(os.path.join(os.path.dirname(__file__), '../src/App_Data/schema.sql')).read()
db.executescript(schema.replace('INT IDENTITY(1,1)', 'INTEGER').replace('(MAX)', ''))
lock = threading.Lock()


def b_varchar(s):
    return bytes([len(s)]) + s.encode('utf-16le')


def done(status, count):
    return b'\xfd' + pack('<HHQ', status, 0, count)


def run(sql, params):
    try:
        with lock:
            cur = db.execute(sql, params)
            rows = cur.fetchall()
    except sqlite3.Error as e:
        body = pack('<IBBH', 50000, 1, 16, len(str(e))) + str(e).encode('utf-16le') + b'\0\0\1\0\0\0'
        return b'\xaa' + pack('<H', len(body)) + body + done(2, 0)
    if cur.description is None:
        return done(0x10, max(cur.rowcount, 0))
    ints = [isinstance(v, int) for v in rows[0]] if rows else [False] * len(cur.description)
    out = b'\x81' + pack('<H', len(ints))
    for col, is_int in zip(cur.description, ints):
        out += b'\0\0\0\0\1\0' + (b'\x26\x08' if is_int else b'\xe7\xff\xff' + COLLATION) + b_varchar(col[0])
    for row in rows:
        out += b'\xd1'
        for v, is_int in zip(row, ints):
            s = b'' if is_int or v is None else str(v).encode('utf-16le')
            out += (b'\x08' + pack('<q', v) if is_int else b'\xff' * 8 if v is None else
                    pack('<Q', len(s)) + (pack('<I', len(s)) + s if s else b'') + b'\0' * 4)
    return out + done(0x10, len(rows))


def rpc(d):
    i = unpack_from('<I', d)[0] + 6
    params = []
    while i < len(d):
        name, i = d[i + 1:i + 1 + 2 * d[i]].decode('utf-16le'), i + 2 + 2 * d[i]
        if d[i] == 0x26:
            n = d[i + 2]
            params.append((name, int.from_bytes(d[i + 3:i + 3 + n], 'little', signed=True) if n else None))
            i += 3 + n
            continue
        size, i, v = unpack_from('<H', d, i + 1)[0], i + 8, b''
        if size < 0xFFFF:
            n, i = unpack_from('<H', d, i)[0], i + 2
            v = None if n == 0xFFFF else d[i:i + n]
            i += len(v or b'')
        elif unpack_from('<Q', d, i)[0] == 2 ** 64 - 1:
            v, i = None, i + 8
        else:
            i += 8
            while unpack_from('<I', d, i)[0]:
                n = unpack_from('<I', d, i)[0]
                v, i = v + d[i + 4:i + 4 + n], i + 4 + n
            i += 4
        params.append((name, v if v is None else v.decode('utf-16le')))
    return params[0][1], {name[1:]: v for name, v in params[2:]}


class Handler(socketserver.BaseRequestHandler):
    def recv(self, n):
        buf = b''
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                raise EOFError
            buf += chunk
        return buf

    def send(self, data):
        for i in range(0, len(data), 4088):
            chunk = data[i:i + 4088]
            self.request.sendall(pack('>BBHHBB', 4, i + 4088 >= len(data), len(chunk) + 8, 0, 1, 0) + chunk)

    def handle(self):
        try:
            while True:
                data, status = b'', 0
                while not status & 1:
                    kind, status, length = struct.unpack('>BBH', self.recv(4))
                    data += self.recv(length - 4)[4:]
                if kind == 0x12:
                    self.send(b'\0\0\x0b\0\x06\1\0\x11\0\1\xff\x0f\0\0\0\0\0\2')
                elif kind == 0x10:
                    self.send(b'\xe3\x08\0\7\5' + COLLATION + b'\0\xad\x10\0\1\x74\0\0\4\3S\0Q\0L\0\3\0\0\0' + done(0, 0))
                elif kind == 1:
                    self.send(run(data[unpack_from('<I', data)[0]:].decode('utf-16le'), {}))
                elif kind == 3:
                    self.send(run(*rpc(data)))
        except EOFError:
            pass


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer.daemon_threads = True
socketserver.ThreadingTCPServer(('127.0.0.1', 1433), Handler).serve_forever()
