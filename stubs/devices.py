#!/usr/bin/env python3
"""Stand-in for the station's network devices, which are hardware: an RS485-to-Ethernet gateway
with its sensors, a DAM0404D four-relay board, and Pelco-D elevators and pan-tilt heads.
UDP on 127.0.0.1, standard library only; each answers to the sender's address, and frames with a
wrong CRC or checksum are ignored.

  devices.py sensors PORT ADDR=TYPE ...  answers Modbus function-03 queries with changing readings
                                         (TYPE by its start: WS, CO2, CO, ZS, PM, SJ, TVOC)
  devices.py relay PORT                  a DAM0404D: function 05 switches a relay and is echoed,
                                         function 01 answers the four relay states
  devices.py pelco PORT                  prints each Pelco-D frame it receives, decoded
"""
import math
import socket
import sys
import time


def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return bytes([crc & 0xFF, crc >> 8])


def valid(frame):
    return len(frame) > 2 and crc16(frame[:-2]) == frame[-2:]


def readings(kind, t):
    wave = math.sin(t / 10)
    if kind.startswith("WS"):
        return [int(450 + 100 * wave), int(235 + 30 * wave)]  # humidity, temperature x10
    if kind.startswith("ZS"):
        return [int(450 + 50 * wave)]  # noise x10
    if kind.startswith("PM"):
        return [int(35 + 10 * wave), int(60 + 15 * wave)]  # pm25, pm10
    if kind.startswith("SJ"):
        return [1 if wave < 0.5 else 2]  # 1 dry, 2 water
    return [int(400 + 50 * wave)]  # CO2, CO, TVOC


def sensors(sock, types):
    while True:
        frame, sender = sock.recvfrom(256)
        if len(frame) != 8 or frame[1] != 3 or not valid(frame) or frame[0] not in types:
            continue
        data = b"".join(v.to_bytes(2, "big", signed=True) for v in readings(types[frame[0]], time.time()))
        reply = bytes([frame[0], 3, len(data)]) + data
        sock.sendto(reply + crc16(reply), sender)


def relay(sock):
    states = [False] * 4
    while True:
        frame, sender = sock.recvfrom(256)
        if len(frame) != 8 or not valid(frame):
            continue
        if frame[1] == 5 and frame[3] < 4:
            states[frame[3]] = frame[4] == 0xFF
            print("relay", frame[3], "on" if states[frame[3]] else "off", flush=True)
            sock.sendto(frame, sender)
        elif frame[1] == 1:
            bits = sum(1 << i for i, on in enumerate(states) if on)
            reply = bytes([frame[0], 1, 1, bits])
            sock.sendto(reply + crc16(reply), sender)


def pelco(sock):
    moves = {0x08: "up", 0x10: "down", 0x00: "stop"}
    while True:
        frame, _ = sock.recvfrom(256)
        if len(frame) != 7 or frame[0] != 0xFF or sum(frame[1:6]) & 0xFF != frame[6]:
            continue
        print(f"address {frame[1]}: {moves.get(frame[3], 'cmd2 %02X' % frame[3])}", flush=True)


def main():
    mode, port = sys.argv[1], int(sys.argv[2])
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind(("127.0.0.1", port))
    print(mode, "on udp 127.0.0.1:%d" % port, flush=True)
    if mode == "sensors":
        sensors(sock, {int(a): t for a, t in (arg.split("=") for arg in sys.argv[3:])})
    elif mode == "relay":
        relay(sock)
    else:
        pelco(sock)


if __name__ == "__main__":
    main()
