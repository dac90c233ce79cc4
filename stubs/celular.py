#!/usr/bin/env python3
"""Stand-in del celular (la app del celu es otro programa): se vincula con el
código que muestra Tachán y le manda archivos y textos, con el protocolo que
describe src/Servidor.cs. Guarda lo que necesita (puerto, huella, id y token)
en el archivo --estado.

  celular.py --host 127.0.0.1 vincular CODIGO_O_ENLACE NOMBRE
  celular.py --host 127.0.0.1 enviar [ARCHIVO ...] [--texto TEXTO]

Sale con 0 si Tachán respondió "ok" a todo."""
import argparse, base64, hashlib, json, os, socket, ssl, sys


def decodificar(codigo):
    if "c=" in codigo:
        codigo = codigo.split("c=", 1)[1].split("&", 1)[0]
    datos = base64.b32decode(codigo.upper() + "=" * (-len(codigo) % 8))[:22]
    return {"puerto": datos[4] << 8 | datos[5], "secreto": datos[6:12].hex(), "huella": datos[12:22].hex()}


def conectar(host, estado):
    contexto = ssl.SSLContext(ssl.PROTOCOL_TLS_CLIENT)
    contexto.check_hostname = False
    contexto.verify_mode = ssl.CERT_NONE  # autofirmado: se lo reconoce por la huella del código
    tls = contexto.wrap_socket(socket.create_connection((host, estado["puerto"]), timeout=10))
    if not hashlib.sha256(tls.getpeercert(binary_form=True)).hexdigest().startswith(estado["huella"]):
        sys.exit("celular: el certificado no es el del código; no le hablo")
    return tls


def pedir(tls, linea, cuerpo=b""):
    tls.sendall(linea.encode("utf-8") + b"\n" + cuerpo)
    respuesta = tls.makefile("rb").readline().decode("utf-8").rstrip("\n")
    print(respuesta.split("\t")[0] if respuesta.startswith("ok") else respuesta or "(cortado)")
    return respuesta


def main():
    a = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    a.add_argument("--host", required=True, help="a quién conectarse (acá, 127.0.0.1)")
    a.add_argument("--estado", default="celular.json")
    a.add_argument("--texto", action="append", default=[])
    a.add_argument("que", choices=["vincular", "enviar"])
    a.add_argument("resto", nargs="*")
    o = a.parse_args()

    if o.que == "vincular":
        estado = decodificar(o.resto[0])
        with conectar(o.host, estado) as tls:
            respuesta = pedir(tls, "vincular\t%s\t%s" % (estado.pop("secreto"), o.resto[1])).split("\t")
        if respuesta[0] != "ok":
            return 1
        estado["id"], estado["token"] = respuesta[1], respuesta[2]
        with open(o.estado, "w") as f:
            json.dump(estado, f)
        return 0

    with open(o.estado) as f:
        estado = json.load(f)
    bien = True
    with conectar(o.host, estado) as tls:
        for ruta in o.resto:
            with open(ruta, "rb") as f:
                cuerpo = f.read()
            nombre = os.path.basename(ruta)
            bien &= pedir(tls, "archivo\t%s\t%s\t%s\t%d" % (estado["id"], estado["token"], nombre, len(cuerpo)), cuerpo) == "ok"
        for texto in o.texto:
            cuerpo = texto.encode("utf-8")
            bien &= pedir(tls, "texto\t%s\t%s\t%d" % (estado["id"], estado["token"], len(cuerpo)), cuerpo) == "ok"
    return 0 if bien else 1


if __name__ == "__main__":
    sys.exit(main())
