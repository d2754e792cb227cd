#!/usr/bin/env python3
# Stand-in for the browser: does the browser's part of native messaging and no more.
# Usage: python3 stubs/browser.py EXE [MESSAGE_JSON ...]
# Starts `mono EXE` (MONO_IOMAP=all), writes each MESSAGE_JSON as one framed message
# (4-byte little-endian length, then UTF-8 JSON), waiting after each until the host has
# been quiet for a few seconds, prints each framed reply as one line as it comes, lets
# the host's stderr through, then closes the host's stdin and ends it, as a browser does
# when its port closes.
import os, struct, subprocess, sys, threading, time

QUIET_SECONDS = 3
last_seen = time.monotonic()


def read_replies(stdout):
    global last_seen
    while True:
        header = stdout.read(4)
        if len(header) < 4:
            return
        body = stdout.read(struct.unpack('<I', header)[0])
        print(body.decode('utf-8'), flush=True)
        last_seen = time.monotonic()


def wait_quiet(host):
    while host.poll() is None and time.monotonic() - last_seen < QUIET_SECONDS:
        time.sleep(0.1)


host = subprocess.Popen(['mono', sys.argv[1]], stdin=subprocess.PIPE, stdout=subprocess.PIPE,
                        env=dict(os.environ, MONO_IOMAP='all'))
reader = threading.Thread(target=read_replies, args=(host.stdout,))
reader.start()
for message in sys.argv[2:]:
    body = message.encode('utf-8')
    host.stdin.write(struct.pack('<I', len(body)) + body)
    host.stdin.flush()
    last_seen = time.monotonic()
    wait_quiet(host)
wait_quiet(host)
try:
    host.stdin.close()
except BrokenPipeError:
    pass
host.terminate()
host.wait()
reader.join()
