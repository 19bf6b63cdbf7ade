#!/usr/bin/env python3
"""Stand-in for a UPnP/DLNA media renderer (a smart TV) that PririFen discovers and casts to.

Answers SSDP M-SEARCH for MediaRenderer:1 and ssdp:all, serves its device description with AVTransport,
RenderingControl and ConnectionManager, and carries out SetAVTransportURI, Play, Pause, Stop, Seek, GetTransportInfo,
GetPositionInfo, GetVolume and SetVolume with a real state: the position advances while playing, and Play reads the
stream it was given over HTTP, as a TV does (it prints what it read), taking the track's duration from that stream
with ffprobe; a seek past the end is refused. Only what PririFen reads is answered.
Run it where SSDP multicast may go, e.g. in a network namespace: stubs/upnp-tv/netns.sh shows how.
Usage: python3 tv.py [http-port]   (default 49152)
"""
import socket
import struct
import subprocess
import sys
import threading
import time
import urllib.request
import uuid
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

GROUP, SSDP_PORT = "239.255.255.250", 1900
HTTP_PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 49152
UDN = "uuid:" + str(uuid.uuid5(uuid.NAMESPACE_DNS, "stand-in-tv.%d" % HTTP_PORT))
DEVICE_TYPE = "urn:schemas-upnp-org:device:MediaRenderer:1"
SERVICES = {
    "AVTransport": ["SetAVTransportURI", "Play", "Pause", "Stop", "Seek", "GetTransportInfo", "GetPositionInfo"],
    "RenderingControl": ["GetVolume", "SetVolume"],
    "ConnectionManager": [],
}


def service_type(name):
    return "urn:schemas-upnp-org:service:%s:1" % name


def parse_time(value):
    parts = value.split(":")
    if len(parts) != 3:
        raise ValueError(value)
    return int(parts[0]) * 3600 + int(parts[1]) * 60 + float(parts[2])


def format_time(seconds):
    seconds = int(seconds)
    return "%d:%02d:%02d" % (seconds // 3600, seconds // 60 % 60, seconds % 60)


class UpnpError(Exception):
    def __init__(self, code, description):
        super().__init__(description)
        self.code, self.description = code, description


class Renderer:
    """Transport and rendering state of the TV."""

    def __init__(self):
        self.lock = threading.Lock()
        self.uri, self.duration = "", 0.0
        self.state, self.volume = "NO_MEDIA_PRESENT", 20
        self.offset, self.started = 0.0, None

    def position(self):
        if self.started is None:
            return self.offset
        return self.offset + time.monotonic() - self.started

    def fetch(self, uri):
        """Reads the stream as a TV does, its duration first; playback starts when the first bytes arrive."""
        probe = subprocess.run(["ffprobe", "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", uri],
                               capture_output=True, text=True)
        try:
            duration = float(probe.stdout)
        except ValueError:  # ffprobe could not tell ("N/A" or nothing)
            duration = 0.0
        with self.lock:
            if self.uri == uri:
                self.duration = duration
        total = 0
        try:
            with urllib.request.urlopen(uri, timeout=10) as response:
                while True:
                    chunk = response.read(64 * 1024)
                    with self.lock:
                        if total == 0 and self.uri == uri and self.state == "TRANSITIONING":
                            self.state, self.started = "PLAYING", time.monotonic()
                    if not chunk:
                        break
                    total += len(chunk)
            print("read %d bytes from %s" % (total, uri), flush=True)
        except OSError as error:
            print("could not read %s: %s" % (uri, error), flush=True)
            with self.lock:
                if self.uri == uri:
                    self.state, self.started = "STOPPED", None

    def act(self, action, args):
        with self.lock:
            if action == "SetAVTransportURI":
                self.uri, self.duration = args.get("CurrentURI", ""), 0.0
                self.state, self.offset, self.started = "STOPPED", 0.0, None
                return {}
            if action == "Play":
                if not self.uri:
                    raise UpnpError(701, "Transition not available")
                if self.state == "PAUSED_PLAYBACK":
                    self.state, self.started = "PLAYING", time.monotonic()
                elif self.state == "STOPPED":
                    self.state, self.offset = "TRANSITIONING", 0.0
                    threading.Thread(target=self.fetch, args=(self.uri,), daemon=True).start()
                return {}
            if action == "Pause":
                if self.state != "PLAYING":
                    raise UpnpError(701, "Transition not available")
                self.offset, self.started, self.state = self.position(), None, "PAUSED_PLAYBACK"
                return {}
            if action == "Stop":
                if self.uri:
                    self.state, self.offset, self.started = "STOPPED", 0.0, None
                return {}
            if action == "Seek":
                if self.state not in ("PLAYING", "PAUSED_PLAYBACK"):
                    raise UpnpError(701, "Transition not available")
                if args.get("Unit") not in ("REL_TIME", "ABS_TIME"):
                    raise UpnpError(710, "Seek mode not supported")
                try:
                    target = parse_time(args.get("Target", ""))
                except ValueError:
                    raise UpnpError(711, "Illegal seek target")
                if target > self.duration > 0:
                    raise UpnpError(711, "Illegal seek target")
                self.offset = target
                self.started = time.monotonic() if self.state == "PLAYING" else None
                return {}
            if action == "GetTransportInfo":
                self.finish_if_ended()
                return {"CurrentTransportState": self.state}
            if action == "GetPositionInfo":
                self.finish_if_ended()
                return {"TrackDuration": format_time(self.duration), "RelTime": format_time(self.position())}
            if action == "GetVolume":
                return {"CurrentVolume": str(self.volume)}
            if action == "SetVolume":
                try:
                    volume = int(args.get("DesiredVolume", ""))
                except ValueError:
                    raise UpnpError(402, "Invalid args")
                if not 0 <= volume <= 100:
                    raise UpnpError(402, "Invalid args")
                self.volume = volume
                return {}
            raise UpnpError(401, "Invalid action")

    def finish_if_ended(self):
        if self.state == "PLAYING" and self.duration > 0 and self.position() >= self.duration:
            self.state, self.offset, self.started = "STOPPED", 0.0, None


RENDERER = Renderer()


def description():
    services = "".join(
        "<service><serviceType>%s</serviceType><controlURL>/control/%s</controlURL></service>"
        % (service_type(name), name) for name in SERVICES)
    return ('<?xml version="1.0"?><root xmlns="urn:schemas-upnp-org:device-1-0"><specVersion><major>1</major>'
            "<minor>0</minor></specVersion><device><deviceType>%s</deviceType><friendlyName>Stand-in TV</friendlyName>"
            "<manufacturer>PririFen stubs</manufacturer><modelName>upnp-tv</modelName><UDN>%s</UDN>"
            "<serviceList>%s</serviceList></device></root>" % (DEVICE_TYPE, UDN, services))


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def send(self, status, body, content_type="text/xml; charset=utf-8"):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path == "/description.xml":
            self.send(200, description())
        else:
            self.send(404, "Not found", "text/plain")

    def do_POST(self):
        name = self.path.removeprefix("/control/")
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        action = self.headers.get("SOAPACTION", "").strip('"').rpartition("#")[2]
        if name not in SERVICES or action not in SERVICES[name]:
            return self.fault(UpnpError(401, "Invalid action"))
        try:
            request = ET.fromstring(body).find("{http://schemas.xmlsoap.org/soap/envelope/}Body")[0]
            result = RENDERER.act(action, {child.tag: child.text or "" for child in request})
        except UpnpError as error:
            return self.fault(error)
        values = "".join("<%s>%s</%s>" % (key, escape(value), key) for key, value in result.items())
        self.send(200, '<?xml version="1.0"?><s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/"><s:Body>'
                       '<u:%sResponse xmlns:u="%s">%s</u:%sResponse></s:Body></s:Envelope>'
                  % (action, service_type(name), values, action))

    def fault(self, error):
        self.send(500, '<?xml version="1.0"?><s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/"><s:Body>'
                       "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail>"
                       '<UPnPError xmlns="urn:schemas-upnp-org:control-1-0"><errorCode>%d</errorCode>'
                       "<errorDescription>%s</errorDescription></UPnPError></detail></s:Fault></s:Body></s:Envelope>"
                  % (error.code, escape(error.description)))


def answer_searches(listener):
    while True:
        data, sender = listener.recvfrom(4096)
        message = data.decode("utf-8", "replace")
        headers = {line.partition(":")[0].strip().upper(): line.partition(":")[2].strip() for line in message.split("\r\n")[1:]}
        if (not message.startswith("M-SEARCH") or "ssdp:discover" not in headers.get("MAN", "")
                or headers.get("ST") not in ("ssdp:all", DEVICE_TYPE)):
            continue
        # The address this TV is reached at from the searcher's network.
        probe = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        probe.connect(sender)
        address = probe.getsockname()[0]
        probe.close()
        response = ("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\n"
                    "LOCATION: http://%s:%d/description.xml\r\nSERVER: Linux UPnP/1.0 stand-in-tv/1.0\r\n"
                    "ST: %s\r\nUSN: %s::%s\r\n\r\n" % (address, HTTP_PORT, DEVICE_TYPE, UDN, DEVICE_TYPE))
        listener.sendto(response.encode("ascii"), sender)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("", HTTP_PORT), Handler)
    ssdp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    ssdp.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    ssdp.bind(("", SSDP_PORT))
    ssdp.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP, struct.pack("4s4s", socket.inet_aton(GROUP), socket.inet_aton("0.0.0.0")))
    threading.Thread(target=answer_searches, args=(ssdp,), daemon=True).start()
    print("stand-in TV %s listening on port %d" % (UDN, HTTP_PORT), flush=True)
    server.serve_forever()
