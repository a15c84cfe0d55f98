// Stand-in for the live-stream gift-event WebSocket server (not the real service).
// Usage: node gift-server.js PORT
// Binds to 127.0.0.1:PORT and sends each line read from standard input as one text message to
// every connected client. The line "close" closes every connection instead.
const readline = require('readline');
const { WebSocketServer } = require('ws');

const port = Number(process.argv[2]);
const server = new WebSocketServer({ host: '127.0.0.1', port });
server.on('listening', () => console.log(`listening on 127.0.0.1:${port}`));
server.on('connection', () => console.log('client connected'));

readline.createInterface({ input: process.stdin }).on('line', (line) => {
  for (const client of server.clients) {
    if (line === 'close') client.close();
    else client.send(line);
  }
});
