#!/usr/bin/python3
"""SUPLENTE del NVR (grabador de las cámaras): una fuente RTSP de prueba de GStreamer en 127.0.0.1.
Los canales 1 a 16 en /Streaming/tracks/<canal>01 (la plantilla de Hikvision) dan video de prueba; usuario y clave no se revisan.
Uso: /usr/bin/python3 nvr.py PUERTO   (paquetes de Debian gir1.2-gst-rtsp-server-1.0 y python3-gi)"""
import sys, gi
gi.require_version("Gst", "1.0"); gi.require_version("GstRtspServer", "1.0")
from gi.repository import Gst, GstRtspServer, GLib

Gst.init(None)
servidor = GstRtspServer.RTSPServer(address="127.0.0.1", service=sys.argv[1] if len(sys.argv) > 1 else "8554")
fuente = GstRtspServer.RTSPMediaFactory()
fuente.set_launch("( videotestsrc is-live=true ! video/x-raw,width=320,height=240,framerate=10/1 ! x264enc tune=zerolatency key-int-max=10 ! rtph264pay name=pay0 pt=96 config-interval=1 )")
fuente.set_shared(True)
for canal in range(1, 17):
    servidor.get_mount_points().add_factory("/Streaming/tracks/%d01" % canal, fuente)
servidor.attach(None)
print("NVR de prueba en rtsp://127.0.0.1:%s/Streaming/..." % servidor.get_service(), flush=True)
GLib.MainLoop().run()
