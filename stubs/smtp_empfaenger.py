#!/usr/bin/env python3
"""Stand-in for the SMTP server that FileBunker sends its e-mails through (none can be reached here).

A small SMTP receiver on 127.0.0.1 without TLS (FileBunker's security setting "Keine"): it offers
AUTH PLAIN and LOGIN, accepts only the user and password given at start, and writes every message
it receives as a .eml file into the given folder. It answers only the commands FileBunker's mail
client sends: EHLO, AUTH PLAIN with the credentials on the line, AUTH LOGIN, MAIL, RCPT, DATA,
RSET and QUIT. Standard library only.

    python3 stubs/smtp_empfaenger.py --port 2525 --benutzer ich@example.org --passwort geheim --ordner /tmp/post
"""
import argparse
import base64
import os
import socketserver
import time


class Sitzung(socketserver.StreamRequestHandler):
    def antworten(self, zeile):
        self.wfile.write((zeile + "\r\n").encode())
        self.wfile.flush()

    def lesen(self):
        zeile = self.rfile.readline()
        if not zeile:
            raise ConnectionError("Verbindung beendet")
        return zeile.decode("utf-8", "replace").rstrip("\r\n")

    def anmelden(self, benutzer, passwort):
        self.angemeldet = benutzer == self.server.benutzer and passwort == self.server.passwort
        self.antworten("235 2.7.0 Angemeldet" if self.angemeldet else "535 5.7.8 Anmeldung abgelehnt")

    def auth(self, teile):
        art = teile[1].upper() if len(teile) > 1 else ""
        if art == "PLAIN" and len(teile) > 2:
            _, benutzer, passwort = base64.b64decode(teile[2]).decode().split("\0")
            self.anmelden(benutzer, passwort)
        elif art == "LOGIN":
            self.antworten("334 " + base64.b64encode(b"Username:").decode())
            benutzer = base64.b64decode(self.lesen()).decode()
            self.antworten("334 " + base64.b64encode(b"Password:").decode())
            self.anmelden(benutzer, base64.b64decode(self.lesen()).decode())
        else:
            self.antworten("504 5.5.4 Verfahren nicht angeboten")

    def daten(self):
        self.antworten("354 Ende mit <CRLF>.<CRLF>")
        zeilen = []
        while True:
            zeile = self.rfile.readline()
            if not zeile or zeile in (b".\r\n", b".\n"):
                break
            # Punkte am Zeilenanfang sind verdoppelt (RFC 5321, 4.5.2).
            zeilen.append(zeile[1:] if zeile.startswith(b"..") else zeile)
        name = os.path.join(self.server.ordner, "%d-%d.eml" % (time.time_ns(), len(os.listdir(self.server.ordner))))
        with open(name + ".tmp", "wb") as datei:
            datei.write(b"".join(zeilen))
        os.replace(name + ".tmp", name)
        self.antworten("250 2.0.0 Angenommen")

    def handle(self):
        self.angemeldet = False
        absender, empfaenger = None, []
        self.antworten("220 127.0.0.1 ESMTP Empfaenger")
        try:
            while True:
                zeile = self.lesen()
                teile = zeile.split(" ")
                befehl = teile[0].upper()
                if befehl == "EHLO":
                    self.antworten("250-127.0.0.1")
                    self.antworten("250 AUTH PLAIN LOGIN")
                elif befehl == "AUTH":
                    self.auth(teile)
                elif befehl == "MAIL":
                    if not self.angemeldet:
                        self.antworten("530 5.7.0 Anmeldung noetig")
                        continue
                    absender, empfaenger = zeile[10:], []
                    self.antworten("250 2.1.0 OK")
                elif befehl == "RCPT":
                    if absender is None:
                        self.antworten("503 5.5.1 Erst MAIL")
                        continue
                    empfaenger.append(zeile[8:])
                    self.antworten("250 2.1.5 OK")
                elif befehl == "DATA":
                    if not empfaenger:
                        self.antworten("503 5.5.1 Erst RCPT")
                        continue
                    self.daten()
                    absender, empfaenger = None, []
                elif befehl == "RSET":
                    absender, empfaenger = None, []
                    self.antworten("250 2.0.0 OK")
                elif befehl == "QUIT":
                    self.antworten("221 2.0.0 Tschuess")
                    return
                else:
                    self.antworten("502 5.5.2 Unbekannt")
        except (ConnectionError, ValueError):
            return


class Empfaenger(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    argumente = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    argumente.add_argument("--port", type=int, required=True)
    argumente.add_argument("--benutzer", required=True)
    argumente.add_argument("--passwort", required=True)
    argumente.add_argument("--ordner", required=True)
    a = argumente.parse_args()
    os.makedirs(a.ordner, exist_ok=True)
    with Empfaenger(("127.0.0.1", a.port), Sitzung) as server:
        server.benutzer, server.passwort, server.ordner = a.benutzer, a.passwort, a.ordner
        print("bereit", flush=True)
        server.serve_forever()


if __name__ == "__main__":
    main()
