# Stand-in for the game server's status port: accepts each connection on
# 127.0.0.1:44405 and closes it at once, which the launcher reads as online.
import socket

with socket.create_server(("127.0.0.1", 44405)) as server:
    while True:
        connection, _ = server.accept()
        connection.close()
