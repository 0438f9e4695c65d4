"""
Stand-in for the flight-controller firmware in software-in-the-loop mode (not the firmware's
code): ArduCopter SITL with its JSON physics backend and Betaflight SITL, started by the
simulator's SITL helper (StreamingAssets/CalroNiaSupport/Scripts/Sitl/run.py) under the program
names `arducopter` and `betaflight_SITL.elf` in this folder. It speaks each UDP link from the
firmware's side on loopback and computes its motor outputs from the RC it receives: disarmed, every
motor idles at 1000 µs; armed, every motor gets the throttle channel. There is no flight control.
Arming follows the settings the helper hands over (ArduCopter: the RCn_OPTION 153 arm switch of the
--defaults files; Betaflight: the ARM ranges set by `aux` on the command line) and needs a low
throttle, as the firmware's pre-arm check does. Each keeps its first TCP serial port open
(ArduCopter 5760, Betaflight 5761 with a small command line that stores settings in eeprom.bin).
Logs go to standard output, which the helper keeps in firmware.log. Python 3, standard library.
"""
import json
import math
import os
import re
import select
import socket
import struct
import sys
import threading
import time

IDLE = 1000
ARM_HIGH = 1800
THROTTLE_LOW = 1050


def log(text):
    print(time.strftime("%H:%M:%S ") + text, flush=True)


def serve_tcp(port, client):
    """Listens on a loopback TCP port and serves one client at a time on a thread."""
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", port))
    server.listen(1)

    def loop():
        while True:
            conn, _ = server.accept()
            with conn:
                try:
                    client(conn)
                except OSError as error:
                    log("serial port %d: %s" % (port, error))
    threading.Thread(target=loop, daemon=True).start()


class Arming:
    """The arm switch arms only with the throttle low; switch low or lost RC disarms."""

    def __init__(self):
        self.armed = False

    def update(self, switch_high, throttle, receiving):
        armed = receiving and switch_high and (self.armed or throttle <= THROTTLE_LOW)
        if armed != self.armed:
            log("armed" if armed else "disarmed")
        self.armed = armed
        return armed


# --- ArduCopter: binary servo frames to UDP 9002, one JSON sensor line back ----------------------

def read_params(files):
    """ArduPilot parameter files: NAME VALUE or NAME,VALUE per line; later files win."""
    params = {}
    for name in files:
        with open(name, encoding="utf-8", errors="replace") as f:
            for line in f:
                parts = re.split(r"[\s,]+", line.split("#", 1)[0].strip())
                if len(parts) >= 2:
                    try:
                        params[parts[0].upper()] = float(parts[1])
                    except ValueError:
                        log("bad parameter line: %s" % line.strip())
    return params


def read_state(data):
    """The JSON sensor line; None when it is not JSON or lacks a required key."""
    try:
        state = json.loads(data.decode("ascii").strip())
        imu = state["imu"]
        vectors = [imu["gyro"], imu["accel_body"], state["position"], state["velocity"]]
        attitude = state.get("quaternion") or state["attitude"]
        if not all(len(v) == 3 for v in vectors) or len(attitude) not in (3, 4):
            return None
        float(state["timestamp"])
        return state
    except (ValueError, KeyError, TypeError, UnicodeDecodeError):
        return None


def arducopter(args):
    target, files = "127.0.0.1", []
    for flag, value in zip(args, args[1:]):
        if flag == "--model" and value.startswith("JSON:"):
            target = value[5:] or target
        elif flag == "--defaults":
            files = value.split(",")
    params = read_params(files)
    rate = int(params.get("SIM_RATE_HZ", 1200))
    arm_channel = next((n for n in range(1, 17) if params.get("RC%d_OPTION" % n) == 153), 0)
    throttle_channel = int(params.get("RCMAP_THROTTLE", 3))
    log("ArduCopter stand-in: JSON model at %s:9002, %d Hz, arm switch RC%d" % (target, rate, arm_channel))

    def serial0(conn):
        while conn.recv(4096):
            pass
    serve_tcp(5760, serial0)
    link = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    link.bind(("127.0.0.1", 0))
    arming = Arming()
    frame, pwm, last_time, rejected = 1, [IDLE] * 4 + [0] * 12, -1.0, 0
    while True:
        link.sendto(struct.pack("<HHI16H", 18458, rate, frame, *pwm), (target, 9002))
        # Waits up to 100 ms for a fresh answer, then sends the same frame again.
        deadline = time.monotonic() + 0.1
        state = None
        while state is None and time.monotonic() < deadline:
            ready, _, _ = select.select([link], [], [], max(0, deadline - time.monotonic()))
            if not ready:
                break
            data, source = link.recvfrom(65536)
            state = read_state(data)
            if state is None:
                rejected += 1
                if rejected <= 5:
                    log("sensor line rejected: %r" % data[:80])
            elif float(state["timestamp"]) <= last_time:
                state = None
        if state is None:
            continue
        last_time = float(state["timestamp"])
        rc = state.get("rc")
        if frame == 1:
            log("first sensor line from %s:%d" % source)
        channel = (lambda n, default: float(rc.get("rc_%d" % n, default))) if rc else (lambda n, default: default)
        armed = arming.update(arm_channel > 0 and channel(arm_channel, 0) >= ARM_HIGH,
                              channel(throttle_channel, IDLE), rc is not None)
        motor = int(min(2000, max(IDLE, channel(throttle_channel, IDLE)))) if armed else IDLE
        pwm[0:4] = [motor] * 4
        frame += 1


# --- Betaflight: state to UDP 9003, RC to UDP 9004, motors back to UDP 9001 ----------------------

EEPROM = "eeprom.bin"
CONFIG_WORDS = {"feature", "serial", "map", "beeper", "beacon", "profile", "rateprofile", "adjrange",
                "rxrange", "rxfail", "vtx", "vtxtable", "led", "color", "mode_color", "mmix", "smix",
                "servo", "name", "simplified_tuning"}


class Settings:
    """The command line's settings: `set` values, `aux` mode ranges and other config lines."""

    def __init__(self):
        self.load()

    def clear(self):
        self.values, self.aux, self.lines = {}, {}, []

    def load(self):
        self.clear()
        if os.path.exists(EEPROM):
            with open(EEPROM, encoding="utf-8") as f:
                saved = json.load(f)
            self.values, self.lines = saved["values"], saved["lines"]
            self.aux = {int(k): v for k, v in saved["aux"].items()}

    def save(self):
        with open(EEPROM, "w", encoding="utf-8") as f:
            json.dump({"values": self.values, "aux": self.aux, "lines": self.lines}, f)

    def arm_high(self, rc):
        """True when an ARM range (mode 0) holds its AUX channel's value."""
        return any(mode == 0 and lo <= rc[4 + channel] < hi
                   for mode, channel, lo, hi in self.aux.values() if 4 + channel < len(rc))

    def command(self, line):
        """Runs one command line and returns its output; errors start with ###ERROR."""
        word = line.split(" ", 1)[0].lower()
        if word == "set":
            match = re.match(r"set\s+(\w+)\s*=\s*(.*)$", line, re.I)
            if not match:
                return "###ERROR IN set: INVALID NAME###"
            self.values[match.group(1).lower()] = match.group(2).strip()
            return "%s set to %s" % (match.group(1).lower(), match.group(2).strip())
        if word == "aux":
            try:
                numbers = [int(n) for n in line.split()[1:]]
            except ValueError:
                numbers = []
            if len(numbers) < 5 or not 0 <= numbers[0] < 20 or not 0 <= numbers[2] < 12 \
                    or not 900 <= numbers[3] <= numbers[4] <= 2100:
                return "###ERROR IN aux: INVALID ARGUMENT###"
            self.aux[numbers[0]] = numbers[1:5]
            return ""
        if word == "defaults":
            self.clear()
            return "resetting to defaults"
        if word in CONFIG_WORDS:
            self.lines.append(line)
            return ""
        return "###ERROR IN %s: UNKNOWN COMMAND###" % word


def betaflight(args):
    target = args[0] if args else "127.0.0.1"
    settings = Settings()
    lock = threading.Lock()
    log("Betaflight stand-in: motors to %s:9001, %d ARM/mode ranges" % (target, len(settings.aux)))

    def cli(conn):
        """'#' enters the command line; each line is answered, then the prompt '# '."""
        while True:
            data = conn.recv(4096)
            if not data:
                return
            if b"#" in data:
                break
        conn.sendall(b"\r\nEntering CLI Mode\r\n\r\n# ")
        pending = data.split(b"#", 1)[1]
        while True:
            while b"\n" not in pending:
                chunk = conn.recv(4096)
                if not chunk:
                    return
                pending += chunk
            raw, pending = pending.split(b"\n", 1)
            line = raw.decode("utf-8", "replace").strip()
            if line == "save":
                with lock:
                    settings.save()
                log("settings saved; rebooting")
                conn.sendall(b"\r\nsaving\r\nrebooting\r\n")
                return
            if line == "exit":
                with lock:
                    settings.load()
                conn.sendall(b"\r\nLeaving CLI mode, unsaved changes lost\r\n")
                return
            with lock:
                reply = settings.command(line) if line else ""
            if reply.startswith("###ERROR"):
                log("%s: %s" % (line, reply))
            conn.sendall(("\r\n" + reply + ("\r\n" if reply else "") + "# ").encode("utf-8"))
    serve_tcp(5761, cli)
    state_port = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    state_port.bind(("127.0.0.1", 9003))
    rc_port = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    rc_port.bind(("127.0.0.1", 9004))
    arming = Arming()
    rc, rc_time, states, dropped = [IDLE] * 16, -math.inf, 0, 0
    while True:
        ready, _, _ = select.select([state_port, rc_port], [], [], 0.5)
        if rc_port in ready:
            data, _ = rc_port.recvfrom(1024)
            if len(data) == 40:
                rc, rc_time = list(struct.unpack("<d16H", data)[1:]), time.monotonic()
            else:
                dropped += 1
        if state_port not in ready:
            continue
        data, _ = state_port.recvfrom(1024)
        if len(data) != 144 or not all(map(math.isfinite, struct.unpack("<18d", data))):
            dropped += 1
            if dropped <= 5:
                log("dropped a %d-byte packet" % len(data))
            continue
        states += 1
        if states == 1:
            log("first state packet")
        with lock:
            switch = settings.arm_high(rc)
        armed = arming.update(switch, rc[2], time.monotonic() - rc_time < 0.5)
        motor = float(min(2000, max(IDLE, rc[2]))) if armed else float(IDLE)
        state_port.sendto(struct.pack("<H2x16f", 4, *([motor] * 4 + [0.0] * 12)), (target, 9001))


def main(kind):
    try:
        (arducopter if kind == "arducopter" else betaflight)(sys.argv[1:])
    except OSError as error:
        log("stopped: %s" % error)
        return 1
    return 0
