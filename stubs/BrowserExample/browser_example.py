#!/usr/bin/env python3
# Stands for the browser (Chrome) that starts the native-messaging host for its extension: it starts the host
# with the extension's origin as its argument, writes native-messaging frames (4-byte length in native byte
# order, then UTF-8 JSON) to the host's stdin and prints the frames the host writes to its stdout.
# The service (or any ZalbevanMessageServer with the browser's web-extension channel) must be running, or the
# host ends at once.
#
#   python3 stubs/BrowserExample/browser_example.py HOST_DLL '{"Name":"TabActivated","Parameters":{...}}' [SECONDS]
import json
import struct
import subprocess
import sys
import threading
import time

host_dll, message = sys.argv[1], sys.argv[2]
seconds = float(sys.argv[3]) if len(sys.argv) > 3 else 5.0

host = subprocess.Popen(["dotnet", host_dll, "chrome-extension://example/"], stdin=subprocess.PIPE, stdout=subprocess.PIPE)


def read_frames():
    while True:
        header = host.stdout.read(4)
        if len(header) < 4:
            return
        body = host.stdout.read(struct.unpack("=I", header)[0])
        print("from host:", json.loads(body.decode("utf-8")), flush=True)


threading.Thread(target=read_frames, daemon=True).start()
time.sleep(1.0)  # the host connects to the service first
body = message.encode("utf-8")
host.stdin.write(struct.pack("=I", len(body)) + body)
host.stdin.flush()
print("to host:", message, flush=True)
time.sleep(seconds)
host.terminate()  # as the browser ends the host it started
host.wait()
