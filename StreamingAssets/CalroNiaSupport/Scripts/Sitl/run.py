#!/usr/bin/env python3
"""
SITL helper of the simulator (started by FirmwareLaunch, src/SitlRuns.cs, as
`python run.py --managed`). It reads one JSON request line on standard input, starts the
flight-controller firmware of the requested kind in software-in-the-loop mode, hands it the
settings file and the simulator's own settings (arm switch, flight modes, step rate), and keeps its
logs in a run directory under $CALRONIA_DATA_DIR/SitlRuns. On request it bridges a serial port of
the configurator to the firmware's TCP serial port; with externalFirmware it starts nothing and
only bridges. Progress goes to standard output as one JSON object a line (states import, ready,
configurator-warning and error); the messages are the Russian texts the simulator translates.
When standard input closes, the firmware is stopped and the helper exits.

Firmware programs are looked for in the folder named by $CALRONIA_SITL_DIR, else in the support
root's Tools/Sitl. Standard library only; nothing but real faults is written to standard error.
"""
import hashlib
import json
import os
import secrets
import socket
import subprocess
import sys
import threading
import time
import traceback

ROOT = os.path.dirname(os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
# Program names per kind, and the firmware's first TCP serial port (the configurator's port).
PROGRAMS = {"arducopter": ["arducopter", "arducopter.exe"],
            "betaflight": ["betaflight_SITL.elf", "betaflight_SITL.exe"]}
SERIAL_TCP = {"arducopter": 5760, "betaflight": 5761}
BAUD = 115200
# ModePwm of src/FirmwareWire.cs is {1000, 1500, 2000} on the mode channel: self-levelling,
# middle band, rate mode. ArduCopter arms on RC7 and reads modes on RC5; Betaflight arms on
# AUX1 (channel 5) and reads modes on AUX2 (channel 6).
ARDUCOPTER_BASE = ["FRAME_CLASS 1", "FRAME_TYPE 1", "RC7_OPTION 153", "FLTMODE_CH 5",
                   "FLTMODE1 0", "FLTMODE4 2", "FLTMODE6 1"]
BETAFLIGHT_BASE = ["aux 0 0 0 1700 2100 0 0", "aux 1 1 1 900 1300 0 0", "aux 2 2 1 1300 1700 0 0"]
# Betaflight diff commands bound to the flight controller's hardware: SITL cannot take them.
HARDWARE = {"resource", "timer", "dma"}
# Lines the helper does itself or that only describe the source board.
SKIPPED = {"batch", "save", "exit", "reboot", "bl", "dfu", "msc", "diff", "dump", "board_name",
           "manufacturer_id", "mcu_id", "signature"}

M_STARTED = "SITL запущен. Журналы: "
M_MANUAL = "Команда diff требует ручного импорта в SITL: "
M_REJECTED = "Betaflight отклонил настройки. "
M_REQUEST = "Неверный запрос к помощнику SITL."
M_START_FAILED = "Не удалось запустить прошивку SITL."
M_EXITED = "Прошивка SITL завершилась. Проверьте журнал прошивки."
M_SILENT = "Прошивка SITL не ответила. Проверьте журнал прошивки."
M_SERIAL = "Не удалось открыть последовательный порт конфигуратора."
M_SETTINGS = "Не удалось прочитать файл настроек."


class Stop(Exception):
    """Standard input closed: the simulator no longer wants the run."""


class Failed(Exception):
    """A failure the simulator is told of with an error event."""


class Helper:
    def __init__(self, request):
        self.request = request
        self.kind = request["firmware"]
        self.directory = ""
        self.log = None
        self.firmware = None
        self.command = None
        self.firmware_log = None
        self.bridge = None
        self.closed = threading.Event()
        self.out = threading.Lock()

    # --- events and logs ---------------------------------------------------------------------
    def emit(self, state, message="", run=None):
        event = {"state": state, "message": message, "directory": self.directory}
        if run is not None:
            event["run"] = run
        with self.out:
            sys.stdout.write(json.dumps(event, ensure_ascii=False) + "\n")
            sys.stdout.flush()
        self.note("event %s: %s" % (state, message))

    def note(self, text):
        if self.log:
            self.log.write(time.strftime("%H:%M:%S ") + text + "\n")
            self.log.flush()

    def open_run(self):
        data = os.environ.get("CALRONIA_DATA_DIR") or os.path.join(ROOT, "Data")
        run_id = "%s-%s-%s" % (time.strftime("%Y%m%d-%H%M%S"), self.kind, secrets.token_hex(3))
        self.directory = os.path.join(os.path.abspath(data), "SitlRuns", run_id)
        os.makedirs(self.directory)
        self.log = open(os.path.join(self.directory, "helper.log"), "a", encoding="utf-8")
        with open(os.path.join(self.directory, "request.json"), "w", encoding="utf-8") as f:
            json.dump(self.request, f, ensure_ascii=False, indent=1)
        return run_id

    # --- the run -----------------------------------------------------------------------------
    def watch_input(self):
        """Sets closed when standard input ends (FirmwareLaunch.Dispose closes it)."""
        try:
            while sys.stdin.readline():
                pass
        finally:
            self.closed.set()

    def wait(self, seconds):
        if self.closed.wait(seconds):
            raise Stop()

    def run(self):
        run_id = self.open_run()
        threading.Thread(target=self.watch_input, daemon=True).start()
        req = self.request
        tcp = SERIAL_TCP[self.kind]
        info = {"engine": "external", "runId": run_id, "requestedFile": req["settingsPath"],
                "binarySha256": "", "settingsSha256": "",
                "rate": req["rate"] if self.kind == "arducopter" else 0,
                "configuratorKind": "tcp", "configuratorAddress": "127.0.0.1:%d" % tcp,
                "configuratorBaud": 0}
        if not req["externalFirmware"]:
            self.start_firmware(info)
        elif req["configuratorTransport"] != "serial":
            raise Failed(M_REQUEST)
        if req["configuratorTransport"] == "serial":
            try:
                self.bridge = Bridge(req["bridgePort"], tcp, self)
                info.update(configuratorKind="serial", configuratorBaud=BAUD,
                            configuratorAddress=req["configuratorPort"] or req["bridgePort"])
            except OSError as error:
                self.note("serial port %r: %s" % (req["bridgePort"], error))
                if req["externalFirmware"]:
                    raise Failed(M_SERIAL)
                self.emit("configurator-warning", M_SERIAL)
        self.emit("ready", run=info)
        while True:
            self.wait(0.1)
            if self.firmware and self.firmware.poll() is not None:
                self.note("firmware exited with code %s" % self.firmware.returncode)
                raise Failed(M_EXITED)

    def start_firmware(self, info):
        req = self.request
        folder = os.environ.get("CALRONIA_SITL_DIR") or os.path.join(ROOT, "Tools", "Sitl")
        program = next((os.path.join(folder, name) for name in PROGRAMS[self.kind]
                        if os.path.isfile(os.path.join(folder, name))), None)
        if program is None:
            self.note("no %s program in %s" % (" or ".join(PROGRAMS[self.kind]), folder))
            raise Failed(M_START_FAILED)
        settings = b""
        if req["settingsPath"]:
            try:
                with open(req["settingsPath"], "rb") as f:
                    settings = f.read(512001)
            except OSError as error:
                self.note("settings %r: %s" % (req["settingsPath"], error))
                raise Failed(M_SETTINGS)
            if len(settings) > 512000:
                raise Failed(M_SETTINGS)
            info["settingsSha256"] = hashlib.sha256(settings).hexdigest()
        with open(program, "rb") as f:
            info["binarySha256"] = hashlib.sha256(f.read()).hexdigest()
        info["engine"] = os.path.basename(program)
        if self.kind == "arducopter":
            # Later --defaults files win, so the simulator's own parameters follow the user's.
            base = ARDUCOPTER_BASE + ["SIM_RATE_HZ %d" % req["rate"]]
            self.write("calronia.parm", "\n".join(base) + "\n")
            files = "calronia.parm"
            if req["settingsPath"]:
                self.write("settings.parm", settings, binary=True)
                files = "settings.parm," + files
            self.command = [program, "--model", "JSON:127.0.0.1", "--defaults", files]
        else:
            self.write("calronia-betaflight.txt", "\n".join(BETAFLIGHT_BASE) + "\n")
            if req["settingsPath"]:
                self.write("settings.txt", settings, binary=True)
            self.command = [program, "127.0.0.1"]
        self.firmware_log = open(os.path.join(self.directory, "firmware.log"), "ab")
        self.launch()
        self.emit("import", M_STARTED + self.directory)
        self.wait_port(SERIAL_TCP[self.kind])
        if self.kind == "betaflight":
            lines = settings.decode("utf-8", "replace").splitlines() + BETAFLIGHT_BASE
            self.import_betaflight(lines)

    def write(self, name, content, binary=False):
        with open(os.path.join(self.directory, name), "wb" if binary else "w") as f:
            f.write(content)

    def launch(self):
        self.note("starting %s" % " ".join(self.command))
        try:
            self.firmware = subprocess.Popen(self.command, cwd=self.directory, stdin=subprocess.DEVNULL,
                                             stdout=self.firmware_log, stderr=subprocess.STDOUT)
        except OSError as error:
            self.note("start failed: %s" % error)
            raise Failed(M_START_FAILED)

    def wait_port(self, port, seconds=20):
        """Waits until the firmware accepts connections on its first TCP serial port."""
        deadline = time.monotonic() + seconds
        while time.monotonic() < deadline:
            if self.firmware.poll() is not None:
                self.note("firmware exited with code %s" % self.firmware.returncode)
                raise Failed(M_EXITED)
            try:
                socket.create_connection(("127.0.0.1", port), timeout=0.5).close()
                return
            except OSError:
                self.wait(0.1)
        raise Failed(M_SILENT)

    def import_betaflight(self, lines):
        """Sends the settings through the firmware's command line, then saves them."""
        manual, commands = [], []
        for line in (raw.strip() for raw in lines):
            word = line.split(" ", 1)[0].lower()
            if not line or line.startswith("#") or word in SKIPPED:
                continue
            if word in HARDWARE:
                if word not in manual:
                    manual.append(word)
                continue
            commands.append(line)
        try:
            cli = Cli(SERIAL_TCP[self.kind], self)
            try:
                for command in commands:
                    for reply in cli.send(command):
                        if reply.startswith("###ERROR"):
                            self.note("rejected %r: %s" % (command, reply))
                            raise Failed(M_REJECTED + command)
                cli.save()
            finally:
                cli.close()
        except OSError as error:
            self.note("command line: %s" % error)
            raise Failed(M_SILENT)
        if manual:
            self.emit("configurator-warning", M_MANUAL + ", ".join(manual))
        # Saving reboots the firmware; a build that ends its process on reboot is started again
        # in the same directory, where it finds the saved settings.
        self.wait(0.3)
        if self.firmware.poll() is not None:
            self.note("firmware ended on save (code %s); starting it again" % self.firmware.returncode)
            self.launch()
        self.wait_port(SERIAL_TCP[self.kind])

    def stop(self):
        if self.bridge:
            self.bridge.close()
        if self.firmware and self.firmware.poll() is None:
            self.firmware.terminate()
            try:
                self.firmware.wait(3)
            except subprocess.TimeoutExpired:
                self.firmware.kill()
                self.firmware.wait()
            self.note("firmware stopped (code %s)" % self.firmware.returncode)
        if self.firmware_log:
            self.firmware_log.close()


class Cli:
    """Betaflight's command line on its first TCP serial port: '#' enters it, '# ' prompts."""

    def __init__(self, port, helper):
        self.helper = helper
        self.buffer = b""
        self.sock = socket.create_connection(("127.0.0.1", port), timeout=5)
        self.sock.sendall(b"#")
        self.read_prompt()

    def read_prompt(self):
        while not self.buffer.endswith(b"\n# ") and self.buffer != b"# ":
            chunk = self.sock.recv(4096)
            if not chunk:
                raise Failed(M_EXITED)
            self.buffer += chunk
        text, self.buffer = self.buffer.decode("utf-8", "replace"), b""
        self.helper.note("cli: " + text.replace("\r", "").replace("\n", " | "))
        return [line.strip() for line in text.splitlines()[:-1]]

    def send(self, command):
        self.sock.sendall(command.encode("utf-8") + b"\r\n")
        return self.read_prompt()

    def save(self):
        self.sock.sendall(b"save\r\n")
        try:
            while self.sock.recv(4096):
                pass
        except OSError:
            pass

    def close(self):
        self.sock.close()


class Bridge:
    """Copies bytes both ways between a serial port and the firmware's TCP serial port."""

    def __init__(self, path, port, helper):
        if not path:
            raise OSError("no serial port given")
        self.port, self.helper = port, helper
        self.done = threading.Event()
        self.lock = threading.Lock()
        self.sock = None
        if os.name == "nt":
            self.serial = open(path if path.startswith("\\\\") else "\\\\.\\" + path, "r+b", buffering=0)
            self.fd = None
        else:
            import termios
            self.fd = os.open(path, os.O_RDWR | os.O_NOCTTY)
            try:
                attrs = termios.tcgetattr(self.fd)
                attrs[0:4] = [0, 0, termios.CS8 | termios.CREAD | termios.CLOCAL, 0]
                attrs[4] = attrs[5] = termios.B115200
                attrs[6][termios.VMIN], attrs[6][termios.VTIME] = 1, 0
                termios.tcsetattr(self.fd, termios.TCSANOW, attrs)
            except termios.error as error:
                os.close(self.fd)
                raise OSError(str(error))
        threading.Thread(target=self.pump, daemon=True).start()

    def read_serial(self):
        if self.fd is None:
            return self.serial.read(1)
        import select
        ready, _, _ = select.select([self.fd], [], [], 0.2)
        return os.read(self.fd, 4096) if ready else None

    def write_serial(self, data):
        if self.fd is None:
            self.serial.write(data)
        else:
            os.write(self.fd, data)

    def pump(self):
        """Serial to TCP on this thread, TCP to serial on a second one; reconnects as needed."""
        threading.Thread(target=self.pump_back, daemon=True).start()
        try:
            while not self.done.is_set():
                data = self.read_serial()
                if not data:
                    continue
                sock = self.connect()
                if sock:
                    try:
                        sock.sendall(data)
                    except OSError:
                        self.drop(sock)
        except OSError as error:
            if not self.done.is_set():
                self.helper.note("serial bridge: %s" % error)

    def connect(self):
        with self.lock:
            if self.sock is None:
                try:
                    self.sock = socket.create_connection(("127.0.0.1", self.port), timeout=1)
                    self.sock.settimeout(0.2)
                    self.helper.note("serial bridge connected to TCP %d" % self.port)
                except OSError:
                    return None
            return self.sock

    def drop(self, sock):
        with self.lock:
            if self.sock is sock:
                self.sock = None
        sock.close()

    def pump_back(self):
        while not self.done.is_set():
            sock = self.connect()
            if sock is None:
                self.done.wait(0.5)
                continue
            try:
                data = sock.recv(4096)
            except socket.timeout:
                continue
            except OSError:
                data = b""
            if not data:
                self.drop(sock)
                continue
            try:
                self.write_serial(data)
            except OSError as error:
                self.helper.note("serial bridge: %s" % error)
                return

    def close(self):
        self.done.set()
        if self.sock:
            self.sock.close()
        if self.fd is not None:
            os.close(self.fd)
        else:
            self.serial.close()


def read_request(line):
    """Checks the request line; returns the request or None."""
    try:
        req = json.loads(line)
        valid = (req.get("firmware") in PROGRAMS
                 and req.get("configuratorTransport") in ("serial", "network")
                 and isinstance(req.get("rate"), int) and isinstance(req.get("externalFirmware"), bool)
                 and all(isinstance(req.get(key) or "", str)
                         for key in ("settingsPath", "bridgePort", "configuratorPort")))
    except (ValueError, AttributeError):
        return None
    if not valid or req["firmware"] == "arducopter" and not 400 <= req["rate"] <= 1200:
        return None
    for key in ("settingsPath", "bridgePort", "configuratorPort"):
        req[key] = req.get(key) or ""
    return req


def main():
    for stream in (sys.stdout, sys.stderr):
        stream.reconfigure(encoding="utf-8")
    request = read_request(sys.stdin.readline())
    if request is None:
        Helper({"firmware": ""}).emit("error", M_REQUEST)
        return 2
    helper = Helper(request)
    try:
        helper.run()
    except Stop:
        return 0
    except Failed as failure:
        helper.emit("error", str(failure))
        return 1
    except Exception as error:
        helper.note(traceback.format_exc())
        sys.stderr.write("run.py: %s: %s\n" % (type(error).__name__, error))
        return 1
    finally:
        helper.stop()
        helper.note("helper exits")
    return 0


if __name__ == "__main__":
    sys.exit(main())
