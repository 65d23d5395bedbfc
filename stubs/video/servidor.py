#!/usr/bin/env python3
"""SUPLENTE del servidor de video del punto de venta: reparte pedidos de video al agente y guarda lo que sube.
Uso: servidor.py PUERTO LLAVE CARPETA
  POST /video/pedir   {"canal":1,"desde":"2026-01-01T10:00:00","hasta":"2026-01-01T10:00:03"}  -> {"id": "..."}
  GET  /video/pedidos (X-Llave)  -> los pedidos pendientes, una sola vez
  POST /video/subir?id=... (X-Llave, el mp4)  -> se guarda en CARPETA/<id>.mp4"""
import json, os, sys, threading, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

puerto, llave, carpeta = int(sys.argv[1]), sys.argv[2], sys.argv[3]
os.makedirs(carpeta, exist_ok=True)
pendientes, cerrojo = [], threading.Lock()

class Manejador(BaseHTTPRequestHandler):
    def responder(self, codigo, cuerpo):
        datos = json.dumps(cuerpo).encode()
        self.send_response(codigo); self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(datos))); self.end_headers(); self.wfile.write(datos)

    def do_GET(self):
        if urlparse(self.path).path != "/video/pedidos": return self.responder(404, {"error": "no existe"})
        if self.headers.get("X-Llave") != llave: return self.responder(401, {"error": "llave"})
        with cerrojo:
            lista = pendientes[:]; pendientes.clear()
        self.responder(200, lista)

    def do_POST(self):
        u = urlparse(self.path)
        cuerpo = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if u.path == "/video/pedir":
            pedido = dict(json.loads(cuerpo), id=uuid.uuid4().hex[:8])
            with cerrojo: pendientes.append(pedido)
            return self.responder(200, {"id": pedido["id"]})
        if u.path != "/video/subir": return self.responder(404, {"error": "no existe"})
        if self.headers.get("X-Llave") != llave: return self.responder(401, {"error": "llave"})
        ident = os.path.basename(parse_qs(u.query).get("id", ["sin-id"])[0])
        with open(os.path.join(carpeta, ident + ".mp4"), "wb") as f: f.write(cuerpo)
        self.responder(200, {"ok": True})

ThreadingHTTPServer(("127.0.0.1", puerto), Manejador).serve_forever()
