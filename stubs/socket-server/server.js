// Stand-in for the application's Socket.IO server: admits the ACCESS_TOKEN and echoes every event.
const server = require('http').createServer();
const io = new (require('socket.io').Server)(server, { allowEIO3: true });
io.use((socket, next) =>
  next(socket.handshake.query.access_token === process.env.ACCESS_TOKEN ? undefined : new Error('Access token refused')));
io.on('connection', socket => {
  console.log('connection', socket.id);
  socket.onAny((event, ...args) => {
    console.log('event', event, JSON.stringify(args));
    socket.emit(event, ...args);
  });
  socket.on('disconnect', reason => console.log('disconnect', socket.id, reason));
});
server.listen(process.env.PORT, '127.0.0.1');
