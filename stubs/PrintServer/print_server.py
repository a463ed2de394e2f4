# Stand-in for the print server (CUPS) that lists the printers of the system.
#
# Mono's System.Drawing.Printing asks libcups for the installed printers (PrinterSettings.
# InstalledPrinters), which 016's settings form offers and the AutoCAD stand-in's plot validator
# lists as devices. This server answers libcups's IPP requests for the printers named on its command
# line; it takes no print jobs (the AutoCAD stand-in spools what a printer would get itself). Point
# libcups at it with CUPS_SERVER=127.0.0.1:PORT.
#
#   python3 print_server.py PRINTER [PRINTER ...] [--port 8631]
import argparse
import struct
from urllib.parse import quote
from http.server import BaseHTTPRequestHandler, HTTPServer

CUPS_GET_DEFAULT = 0x4001
CUPS_GET_PRINTERS = 0x4002
GET_PRINTER_ATTRIBUTES = 0x000B

OPERATION_GROUP, PRINTER_GROUP, END = 0x01, 0x04, 0x03
INTEGER, BOOLEAN, ENUM = 0x21, 0x22, 0x23
TEXT, NAME, KEYWORD, URI, CHARSET, LANGUAGE = 0x41, 0x42, 0x44, 0x45, 0x47, 0x48

OK, NOT_FOUND, NOT_SUPPORTED = 0x0000, 0x0406, 0x0501


def read_request(body):
    """The operation, request id and operation attributes (name -> first value) of an IPP request."""
    _, operation, request_id = struct.unpack(">HHI", body[:8])
    attributes, position, name = {}, 8, None
    while position < len(body):
        tag = body[position]
        position += 1
        if tag == END:
            break
        if tag < 0x10:
            continue
        length = struct.unpack(">H", body[position:position + 2])[0]
        if length:
            name = body[position + 2:position + 2 + length].decode("utf-8", "replace")
        position += 2 + length
        length = struct.unpack(">H", body[position:position + 2])[0]
        value = body[position + 2:position + 2 + length]
        position += 2 + length
        attributes.setdefault(name, value)
    return operation, request_id, attributes


def attribute(tag, name, value):
    if isinstance(value, int) and not isinstance(value, bool):
        data = struct.pack(">i", value)
    elif isinstance(value, bool):
        data = b"\x01" if value else b"\x00"
    else:
        data = value.encode("utf-8")
    key = name.encode("utf-8")
    return bytes([tag]) + struct.pack(">H", len(key)) + key + struct.pack(">H", len(data)) + data


def printer_group(name, port, default):
    return bytes([PRINTER_GROUP]) + b"".join([
        attribute(NAME, "printer-name", name),
        attribute(URI, "printer-uri-supported", "ipp://127.0.0.1:%d/printers/%s" % (port, quote(name))),
        attribute(URI, "device-uri", "file:///dev/null"),
        attribute(TEXT, "printer-info", name),
        attribute(TEXT, "printer-location", ""),
        attribute(TEXT, "printer-make-and-model", "Print server stand-in"),
        attribute(ENUM, "printer-state", 3),
        attribute(KEYWORD, "printer-state-reasons", "none"),
        attribute(BOOLEAN, "printer-is-accepting-jobs", True),
        attribute(BOOLEAN, "printer-is-shared", False),
        # CUPS_PRINTER_LOCAL (0) | the printer is the server's default (0x20000)
        attribute(ENUM, "printer-type", 0x20000 if default else 0),
    ])


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        operation, request_id, attributes = read_request(body)
        printers, port = self.server.printers, self.server.server_address[1]
        groups, status = b"", OK
        if operation == CUPS_GET_PRINTERS:
            groups = b"".join(printer_group(p, port, i == 0) for i, p in enumerate(printers))
        elif operation == CUPS_GET_DEFAULT:
            groups = printer_group(printers[0], port, True)
        elif operation == GET_PRINTER_ATTRIBUTES:
            uri = attributes.get("printer-uri", b"").decode("utf-8", "replace")
            wanted = [p for p in printers if uri.rstrip("/").endswith("/printers/" + quote(p))]
            if wanted:
                groups = printer_group(wanted[0], port, wanted[0] == printers[0])
            else:
                status = NOT_FOUND
        else:
            status = NOT_SUPPORTED
        answer = (struct.pack(">BBHI", 2, 0, status, request_id)
                  + bytes([OPERATION_GROUP])
                  + attribute(CHARSET, "attributes-charset", "utf-8")
                  + attribute(LANGUAGE, "attributes-natural-language", "en")
                  + groups + bytes([END]))
        self.send_response(200)
        self.send_header("Content-Type", "application/ipp")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)

    def log_message(self, format, *args):
        pass


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the print server (CUPS).")
    parser.add_argument("printers", nargs="+", help="the printers to list; the first is the default")
    parser.add_argument("--port", type=int, default=8631)
    args = parser.parse_args()
    server = HTTPServer(("127.0.0.1", args.port), Handler)
    server.printers = args.printers
    print("print server stand-in on 127.0.0.1:%d, printers %s"
          % (server.server_address[1], ", ".join(args.printers)), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
