#!/usr/bin/env python3
"""SDWF のスタンドイン（本物ではない）。

SDWF は ▶ 送信 の送り先の別プログラムで、このプロジェクトには含まれず、ここでは手に入らない。
これは 127.0.0.1:51888 で待ち受け、プロンプト辞書が送る1回ぶんの枠
（ASCII の "SDWD" 4バイト ＋ BitConverter の Int32 長さ ＋ その長さの UTF-8 本文）を読んで、
本文を標準出力に1行で出すだけのもの。頭の4バイトが違う枠は、その旨を標準エラーに出して捨てる。
"""
import socket
import struct
import sys

PORT = 51888
MAGIC = b"SDWD"


def read_exact(conn, n):
    buf = b""
    while len(buf) < n:
        chunk = conn.recv(n - len(buf))
        if not chunk:
            raise EOFError("枠の途中で切れました")
        buf += chunk
    return buf


def main():
    srv = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind(("127.0.0.1", PORT))
    srv.listen()
    print("SDWF スタブ: 127.0.0.1:%d で待っています" % PORT, file=sys.stderr, flush=True)
    while True:
        conn, _ = srv.accept()
        with conn:
            try:
                magic = read_exact(conn, 4)
                if magic != MAGIC:
                    print("頭の4バイトが違うので捨てました: %r" % magic, file=sys.stderr, flush=True)
                    continue
                (length,) = struct.unpack("<i", read_exact(conn, 4))
                print(read_exact(conn, length).decode("utf-8"), flush=True)
            except EOFError as e:
                print(e, file=sys.stderr, flush=True)


if __name__ == "__main__":
    try:
        main()
    except KeyboardInterrupt:
        pass
