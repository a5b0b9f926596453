#!/usr/bin/env python3
"""Stand-in for SQL Server, for running FentaRa's import with SQL scripts where none can be had.

It speaks just enough TDS 7.4 over TCP on 127.0.0.1 for System.Data.SqlClient and for the SQLCMD
stand-in beside it (sqlcmd.exe, which takes its TDS helpers from here): PRELOGIN, answered with
encryption not supported, so no TLS is needed; LOGIN7 with SQL Server authentication; an RPC of
EbsMetadata.spVelbeVan_GetDatabaseInformation, answered with one row whose UniqueId is the
database's GUID; and SQL batches, run on the database's SQLite file in the data folder. The first
line on stdout names the port.

    python3 stubs/sqlserver.py --port 0 --user sa --password secret --database VelbeVanDB=GUID --data DIR
"""
import argparse
import os
import socket
import socketserver
import sqlite3
import struct
import sys
import uuid

# Packet types.
SQL_BATCH, RPC, REPLY, ATTENTION, LOGIN7, PRELOGIN = 0x01, 0x03, 0x04, 0x06, 0x10, 0x12
# Tokens.
COLMETADATA, ROW, ERROR, LOGINACK, ENVCHANGE, RETURNSTATUS = 0x81, 0xD1, 0xAA, 0xAD, 0xE3, 0x79
DONE, DONEPROC, DONEINPROC = 0xFD, 0xFE, 0xFF
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20
GUIDTYPE, NVARCHARTYPE = 0x24, 0xE7
PACKET_SIZE = 4096
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # Latin1_General, case-insensitive
DATABASE_INFORMATION = 'ebsmetadata.spvelbevan_getdatabaseinformation'
SQL_ERROR = 50000


def recv_exact(sock, count):
    data = b''
    while len(data) < count:
        chunk = sock.recv(count - len(data))
        if not chunk:
            return None
        data += chunk
    return data


def read_message(sock):
    """One TDS message, its packets joined: (packet type, payload), or (None, b'') once the peer has gone."""
    payload = b''
    while True:
        header = recv_exact(sock, 8)
        if header is None:
            return None, b''
        kind, status, length = struct.unpack_from('>BBH', header)
        payload += recv_exact(sock, length - 8) or b''
        if status & 0x01:
            return kind, payload


def send_message(sock, kind, payload):
    size = PACKET_SIZE - 8
    chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b'']
    for number, chunk in enumerate(chunks, 1):
        last = 0x01 if number == len(chunks) else 0x00
        sock.sendall(struct.pack('>BBHHBB', kind, last, len(chunk) + 8, 0, number % 256, 0) + chunk)


def ucs2(text):
    return text.encode('utf-16-le')


def b_varchar(text):
    return bytes([len(text)]) + ucs2(text)


def us_varchar(text):
    return struct.pack('<H', len(text)) + ucs2(text)


def with_length(token, body):
    return bytes([token]) + struct.pack('<H', len(body)) + body


def done(token, status, count=0):
    return struct.pack('<BHHQ', token, status, 0, count)


def error(number, level, text, line=1):
    body = struct.pack('<iBB', number, 1, level) + us_varchar(text) + b_varchar(socket.gethostname()) \
        + b_varchar('') + struct.pack('<i', line)
    return with_length(ERROR, body)


def failed(number, level, text, line=1):
    return error(number, level, text, line) + done(DONE, DONE_ERROR)


def statements(sql):
    """The statements of a batch, each with the line of the batch that it starts on."""
    before, current = '', ''
    for part in sql.split(';') + [None]:
        if part is not None:
            current += part + ';'
            if not sqlite3.complete_statement(current):
                continue
        if current.strip(' \t\r\n;'):
            yield 1 + (before + current[:len(current) - len(current.lstrip())]).count('\n'), current
        before, current = before + current, ''


def result_set(cursor):
    """The rows of a query as NVARCHAR columns."""
    names = [column[0] for column in cursor.description]
    data = bytes([COLMETADATA]) + struct.pack('<H', len(names))
    for name in names:
        data += struct.pack('<IHBH', 0, 0x0001, NVARCHARTYPE, 8000) + COLLATION + b_varchar(name)
    count = 0
    for row in cursor:
        data += bytes([ROW])
        for value in row:
            text = None if value is None else ucs2(str(value))[:8000]
            data += b'\xff\xff' if text is None else struct.pack('<H', len(text)) + text
        count += 1
    return data + done(DONE, DONE_MORE | DONE_COUNT, count)


class Session(socketserver.BaseRequestHandler):
    server_args = None

    def handle(self):
        self.database = None
        while True:
            kind, payload = read_message(self.request)
            if kind is None:
                return
            if kind == PRELOGIN:
                reply = self.prelogin()
            elif kind == LOGIN7:
                reply = self.login(payload)
            elif self.database is None:
                return
            elif kind == RPC:
                reply = self.rpc(payload[struct.unpack_from('<I', payload)[0]:])
            elif kind == SQL_BATCH:
                reply = self.batch(payload[struct.unpack_from('<I', payload)[0]:].decode('utf-16-le'))
            elif kind == ATTENTION:
                reply = done(DONE, DONE_ATTN)
            else:
                reply = failed(SQL_ERROR, 20, f'Packet type {kind} is not supported.')
            send_message(self.request, REPLY, reply)
            if self.database is None and kind == LOGIN7:
                return

    @staticmethod
    def prelogin():
        # VERSION, ENCRYPTION (not supported), INSTOPT (no instance name to check), MARS (off).
        options = [(0x00, bytes([16, 0, 0x10, 0, 0, 0])), (0x01, b'\x02'), (0x02, b'\x00'), (0x04, b'\x00')]
        offset, head, data = 5 * len(options) + 1, b'', b''
        for token, value in options:
            head += struct.pack('>BHH', token, offset + len(data), len(value))
            data += value
        return head + b'\xff' + data

    def login(self, data):
        def field(at):
            offset, chars = struct.unpack_from('<HH', data, at)
            return data[offset:offset + 2 * chars]

        user = field(40).decode('utf-16-le')
        # The password goes out with each byte's halves swapped and then XORed with 0xA5.
        password = bytes((b ^ 0xA5) >> 4 | ((b ^ 0xA5) & 0x0F) << 4 for b in field(44)).decode('utf-16-le')
        database = field(68).decode('utf-16-le') or 'master'
        args = self.server_args
        if data[25] & 0x80:
            return failed(18452, 14, 'Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.')
        if user != args.user or password != args.password:
            return failed(18456, 14, f"Login failed for user '{user}'.")
        if database not in args.databases:
            return failed(4060, 11, f'Cannot open database "{database}" requested by the login. The login failed.')
        self.database = database
        ack = bytes([1, 0x74, 0x00, 0x00, 0x04]) + b_varchar('sqlserver.py') + bytes([16, 0, 0x10, 0])
        return (with_length(ENVCHANGE, bytes([1]) + b_varchar(database) + b_varchar('master'))
                + with_length(ENVCHANGE, bytes([7, len(COLLATION)]) + COLLATION + b'\x00')
                + with_length(LOGINACK, ack)
                + with_length(ENVCHANGE, bytes([4]) + b_varchar(str(PACKET_SIZE)) + b_varchar(str(PACKET_SIZE)))
                + done(DONE, 0))

    def rpc(self, data):
        chars = struct.unpack_from('<H', data)[0]
        name = f'#{struct.unpack_from("<H", data, 2)[0]}' if chars == 0xFFFF else data[2:2 + 2 * chars].decode('utf-16-le')
        if name.replace('[', '').replace(']', '').lower() != DATABASE_INFORMATION:
            return error(2812, 16, f"Could not find stored procedure '{name}'.") + done(DONEPROC, DONE_ERROR)
        unique_id = uuid.UUID(self.server_args.databases[self.database])
        return (bytes([COLMETADATA]) + struct.pack('<HIHBB', 1, 0, 0x0001, GUIDTYPE, 16) + b_varchar('UniqueId')
                + bytes([ROW, 16]) + unique_id.bytes_le
                + done(DONEINPROC, DONE_MORE | DONE_COUNT, 1)
                + bytes([RETURNSTATUS]) + struct.pack('<i', 0)
                + done(DONEPROC, 0))

    def batch(self, sql):
        """Runs the statements in turn on the database's SQLite file; the first error ends the batch."""
        reply, line = b'', 1
        connection = sqlite3.connect(os.path.join(self.server_args.data, self.database + '.db'), isolation_level=None)
        try:
            for line, statement in statements(sql):
                cursor = connection.execute(statement)
                if cursor.description:
                    reply += result_set(cursor)
                else:
                    status = DONE_MORE | (DONE_COUNT if cursor.rowcount >= 0 else 0)
                    reply += done(DONE, status, max(cursor.rowcount, 0))
            return reply + done(DONE, 0)
        except sqlite3.Error as e:
            return reply + failed(SQL_ERROR, 16, str(e), line)
        finally:
            connection.close()


def main():
    parser = argparse.ArgumentParser(description='Stand-in for SQL Server (TDS 7.4, SQLite storage).')
    parser.add_argument('--port', type=int, default=1433)
    parser.add_argument('--user', default='sa')
    parser.add_argument('--password', default='')
    parser.add_argument('--database', action='append', default=[], help='NAME=GUID; may be repeated')
    parser.add_argument('--data', default='.')
    args = parser.parse_args()
    args.databases = dict(d.split('=', 1) for d in args.database)
    os.makedirs(args.data, exist_ok=True)
    Session.server_args = args
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    server = socketserver.ThreadingTCPServer(('127.0.0.1', args.port), Session)
    print(f'listening on port {server.server_address[1]}', flush=True)
    server.serve_forever()


if __name__ == '__main__':
    sys.exit(main())
