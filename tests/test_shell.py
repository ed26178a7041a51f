"""Drives the built DyhotShell.exe under Mono and an Xvfb of its own, as a user would."""
import ctypes
import os
import pathlib
import shutil
import signal
import socket
import subprocess
import tempfile
import time
import unittest

BUILD = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "bin", "Debug", "net48")
TITLE = "抖音三榜日报"


def setUpModule():
    global xvfb
    r, w = os.pipe()
    xvfb = subprocess.Popen(["Xvfb", "-displayfd", str(w), "-noreset", "-screen", "0", "1280x1024x24"],
                            pass_fds=(w,), stderr=subprocess.DEVNULL)
    os.close(w)
    os.environ["DISPLAY"] = ":" + os.read(r, 16).decode().strip()


def tearDownModule():
    xvfb.kill()
    xvfb.wait()


def wait_for(check, seconds=30):
    end = time.time() + seconds
    while time.time() < end:
        found = check()
        if found:
            return found
        time.sleep(0.3)
    return check()


def windows():
    ids = subprocess.run(["xdotool", "search", "--name", "."], capture_output=True, text=True).stdout.split()
    names = {}
    for i in ids:
        name = subprocess.run(["xdotool", "getwindowname", i], capture_output=True, text=True).stdout
        names.setdefault(name.rstrip("\n"), i)
    return names


def close_window(window):
    """Sends WM_DELETE_WINDOW, as a window manager does when the user closes a window."""
    x = ctypes.CDLL("libX11.so.6")
    x.XOpenDisplay.restype = ctypes.c_void_p
    x.XInternAtom.argtypes = [ctypes.c_void_p, ctypes.c_char_p, ctypes.c_int]
    x.XInternAtom.restype = ctypes.c_ulong
    x.XSendEvent.argtypes = [ctypes.c_void_p, ctypes.c_ulong, ctypes.c_int, ctypes.c_long, ctypes.c_void_p]

    class ClientMessage(ctypes.Structure):
        _fields_ = [("type", ctypes.c_int), ("serial", ctypes.c_ulong), ("send_event", ctypes.c_int),
                    ("display", ctypes.c_void_p), ("window", ctypes.c_ulong), ("message_type", ctypes.c_ulong),
                    ("format", ctypes.c_int), ("data", ctypes.c_long * 5), ("pad", ctypes.c_long * 12)]

    d = x.XOpenDisplay(None)
    ev = ClientMessage(type=33, window=int(window), message_type=x.XInternAtom(d, b"WM_PROTOCOLS", 0), format=32)
    ev.data[0] = x.XInternAtom(d, b"WM_DELETE_WINDOW", 0)
    x.XSendEvent(d, int(window), 0, 0, ctypes.byref(ev))
    x.XFlush(ctypes.c_void_p(d))
    x.XCloseDisplay(ctypes.c_void_p(d))


class ShellTest(unittest.TestCase):
    def setUp(self):
        self.home = tempfile.mkdtemp()
        self.addCleanup(shutil.rmtree, self.home, True)
        self.data = os.path.join(self.home, ".local", "share", TITLE)
        self.build = BUILD

    def start(self, **env):
        out = open(os.path.join(self.home, "mono.out"), "wb")
        self.addCleanup(out.close)
        shell = subprocess.Popen(["mono", os.path.join(self.build, "DyhotShell.exe")], stdout=out, stderr=out,
                                 env=dict(os.environ, HOME=self.home, MONO_IOMAP="all", **env))
        self.addCleanup(self.end, shell)
        return shell

    def end(self, shell):
        if shell.poll() is not None:
            return
        servers = self.servers(shell)
        for pid in servers + [str(shell.pid)]:
            os.kill(int(pid), signal.SIGKILL)
        shell.wait()
        # A killed server holds its port until it has exited; then it is gone or a zombie.
        wait_for(lambda: all(self.exited(pid) for pid in servers))

    def exited(self, pid):
        try:
            with open("/proc/%s/status" % pid) as f:
                return "\nState:\tZ" in f.read()
        except FileNotFoundError:
            return True

    def servers(self, shell):
        return subprocess.run(["pgrep", "-P", str(shell.pid)], capture_output=True, text=True).stdout.split()

    def server_command(self, shell):
        pids = wait_for(lambda: self.servers(shell))
        with open("/proc/%s/cmdline" % pids[0], "rb") as f:
            return f.read().replace(b"\0", b" ").decode()

    def read(self, *path):
        try:
            with open(os.path.join(self.home, *path), encoding="utf-8-sig") as f:
                return f.read()
        except FileNotFoundError:
            return ""

    def console_log(self):
        return self.read(self.data, "logs", "console.log")

    def assert_dialog(self, title, seconds=30):
        self.assertTrue(wait_for(lambda: title in windows(), seconds), title + " dialog not shown")

    def test_start_shows_panel_and_logs_server_output(self):
        shell = self.start()
        self.assertIn("-m dyhot.panel --port 8899 --no-browser", self.server_command(shell))
        self.assertTrue(wait_for(lambda: {"查看原榜单", "联系我们"} <= set(windows())), windows())
        self.assertTrue(wait_for(lambda: '"GET / HTTP/1.1" 200' in self.console_log()), self.console_log())

    def test_port_choice(self):
        held = [socket.create_server(("127.0.0.1", 8899))]
        self.addCleanup(lambda: [s.close() for s in held])
        shell = self.start()
        self.assertIn("--port 8900 ", self.server_command(shell))
        self.end(shell)
        held += [socket.create_server(("127.0.0.1", port)) for port in range(8900, 8921)]
        shell = self.start()
        self.assert_dialog("端口被占用")
        self.assertEqual(self.servers(shell), [])

    def test_new_window_links_go_to_default_browser_only_for_web_addresses(self):
        self.start(MONO_LOG_LEVEL="debug", MONO_LOG_MASK="io-layer-process")
        for name in ("联系我们", "查看原榜单"):
            link = wait_for(lambda: windows().get(name))
            subprocess.run(["xdotool", "mousemove", "--window", link, "5", "5", "click", "1"], check=True)
        self.assertTrue(wait_for(lambda: "find executable https://example.com/rank" in self.read("mono.out")))
        self.assertNotIn("mailto", self.read("mono.out"))

    def test_close_ends_program_and_server_and_next_run_appends_log(self):
        for run in (1, 2):
            shell = self.start()
            server = wait_for(lambda: self.servers(shell))
            wait_for(lambda: "查看原榜单" in windows())
            close_window(windows()[TITLE])
            shell.wait(20)
            self.assertFalse(os.path.exists("/proc/" + server[0]))
            self.assertEqual(self.console_log().count('"GET / HTTP/1.1"'), run)

    def test_error_dialogs(self):
        """Each case breaks its own copy of the build output."""
        self.build = os.path.join(self.home, "build")
        runtime = os.path.join(self.build, "resources", "runtime", "python.exe")
        app = os.path.join(self.build, "resources", "app", "dyhot")
        cases = [
            ("应用不完整", lambda: os.remove(runtime), 30),
            ("启动失败", lambda: os.chmod(runtime, 0o644), 30),
            ("服务异常退出", lambda: shutil.rmtree(app), 30),
            ("启动超时", lambda: pathlib.Path(app, "panel.py").write_text("import time\ntime.sleep(600)\n"), 90),
            ("缺少 WebView2 运行时", lambda: os.makedirs(self.data, exist_ok=True) or pathlib.Path(self.data, "WebView2").touch(), 30),
        ]
        for title, breaks, seconds in cases:
            with self.subTest(title):
                shutil.rmtree(self.build, True)
                shutil.copytree(BUILD, self.build)
                breaks()
                shell = self.start()
                self.assert_dialog(title, seconds)
                self.end(shell)
