#!/usr/bin/env python3
"""Stand-in for the Android emulator instances and their game (com.dts.freefireth), which can't be had here.

python3 stubs/emulator.py PORT[:STATE]...
listens on 127.0.0.1 on each port and answers adb as an instance would, until stopped. STATE is
'nogame' (running without the game) or 'booting' (accepts the connection and never answers);
a plain PORT runs with the game. Only the shell commands the program sends and the file transfer
behind `adb pull` are handled; it prints one line for each shell command it gets.
"""
import socketserver
import struct
import sys
import threading
import zlib

GAME = "com.dts.freefireth"
MAX_DATA = 4096
socketserver.ThreadingTCPServer.allow_reuse_address = True


def blank_png(width=540, height=960):
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    rows = (b"\0" + b"\0\0\0" * width) * height
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


SCREEN = blank_png()
OUTPUT = threading.Lock()  # one line per command: instances print from their own threads


class Instance:
    def __init__(self, port, state):
        self.port, self.state, self.storage = port, state, {}

    def shell(self, command):
        with OUTPUT:
            print(f"[{self.port}] {command}", flush=True)
        args = command.split()
        if args[:1] == ["monkey"] and "-p" in args[:-1]:
            if self.state != "nogame" and args[args.index("-p") + 1] == GAME:
                return b"Events injected: 1\n"
            return b"** No activities found to run, monkey aborted.\n"
        if args[:2] == ["screencap", "-p"] and len(args) > 2:
            self.storage[args[2]] = SCREEN
        return b""


class Connection(socketserver.BaseRequestHandler):
    def handle(self):
        self.instance = self.server.instance
        self.streams, self.next_id = {}, 1
        if self.instance.state == "booting":
            while self.request.recv(4096):
                pass
            return
        while True:
            header = self.read(24)
            if header is None:
                return
            command, arg0, arg1, length = struct.unpack("<4sIII", header[:16])
            data = self.read(length) if length else b""
            if data is None:
                return
            self.receive(command, arg0, arg1, data)

    def read(self, size):
        data = b""
        while len(data) < size:
            part = self.request.recv(size - len(data))
            if not part:
                return None
            data += part
        return data

    def send(self, command, arg0, arg1, data=b""):
        magic = struct.unpack("<I", command)[0] ^ 0xFFFFFFFF
        self.request.sendall(struct.pack("<4sIIIII", command, arg0, arg1, len(data), 0, magic) + data)

    def receive(self, command, arg0, arg1, data):
        if command == b"CNXN":
            self.send(b"CNXN", 0x01000001, MAX_DATA, b"device::")
        elif command == b"OPEN":
            stream = {"remote": arg0, "queue": [], "waiting": False, "closing": False, "sync": None}
            local = self.next_id
            self.next_id += 1
            self.streams[local] = stream
            self.send(b"OKAY", local, arg0)
            service = data.rstrip(b"\0").decode()
            if service.startswith("shell:"):
                self.write(local, self.instance.shell(service[len("shell:"):]))
                stream["closing"] = True
            elif service == "sync:":
                stream["sync"] = b""
            else:
                stream["closing"] = True
            self.pump(local)
        elif command == b"OKAY" and arg1 in self.streams:
            self.streams[arg1]["waiting"] = False
            self.pump(arg1)
        elif command == b"WRTE" and arg1 in self.streams:
            self.send(b"OKAY", arg1, arg0)
            if self.streams[arg1]["sync"] is not None:
                self.streams[arg1]["sync"] += data
                self.sync(arg1)
        elif command == b"CLSE" and arg1 in self.streams:
            del self.streams[arg1]
            self.send(b"CLSE", arg1, arg0)

    def write(self, local, data):
        queue = self.streams[local]["queue"]
        queue.extend(data[i:i + MAX_DATA] for i in range(0, len(data), MAX_DATA))

    def pump(self, local):
        stream = self.streams[local]
        if stream["waiting"]:
            return
        if stream["queue"]:
            self.send(b"WRTE", local, stream["remote"], stream["queue"].pop(0))
            stream["waiting"] = True
        elif stream["closing"]:
            del self.streams[local]
            self.send(b"CLSE", local, stream["remote"])

    def sync(self, local):
        stream = self.streams[local]
        while len(stream["sync"]) >= 8:
            request, length = struct.unpack("<4sI", stream["sync"][:8])
            if request == b"QUIT":
                stream["sync"], stream["closing"] = None, True
                break
            if len(stream["sync"]) < 8 + length:
                break
            path = stream["sync"][8:8 + length].decode()
            stream["sync"] = stream["sync"][8 + length:]
            content = self.instance.storage.get(path)
            if request == b"STAT":
                mode, size = (0o100644, len(content)) if content is not None else (0, 0)
                self.write(local, struct.pack("<4sIII", b"STAT", mode, size, 0))
            elif request == b"RECV" and content is not None:
                reply = b"".join(b"DATA" + struct.pack("<I", len(content[i:i + 65536])) + content[i:i + 65536]
                                 for i in range(0, len(content), 65536))
                self.write(local, reply + b"DONE" + struct.pack("<I", 0))
            elif request == b"RECV":
                message = b"No such file or directory"
                self.write(local, b"FAIL" + struct.pack("<I", len(message)) + message)
        self.pump(local)


def main(specs):
    for spec in specs:
        port, _, state = spec.partition(":")
        server = socketserver.ThreadingTCPServer(("127.0.0.1", int(port)), Connection)
        server.daemon_threads = True
        server.instance = Instance(int(port), state or "game")
        threading.Thread(target=server.serve_forever, daemon=True).start()
    print("[EMULATOR] Serving " + ", ".join(specs), flush=True)
    threading.Event().wait()


if __name__ == "__main__":
    main(sys.argv[1:])
