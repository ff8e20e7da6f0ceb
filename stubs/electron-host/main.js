// Stand-in for Electron, the desktop host of the program (no Electron build can be had here).
// It starts the program as Electron's ElectronNET host does, answers the socket.io calls that the
// program's ElectronNET.API 13.5.1 client makes, keeps track of windows and global shortcuts, and
// renders nothing. Lines typed on its standard input press a registered shortcut, or else go to
// the program's standard input (the card reader emulator).
// Usage: node main.js [build output folder, default ../../src/bin/Debug/net10.0]
const http = require('http');
const net = require('net');
const path = require('path');
const readline = require('readline');
const { spawn } = require('child_process');
const socketIo = require('socket.io');
const { version } = require('./package.json');

const outputDir = path.resolve(process.argv[2] || path.join(__dirname, '..', '..', 'src', 'bin', 'Debug', 'net10.0'));
const windows = new Map();
const shortcuts = new Set();
let nextWindowId = 1;
let relaunchAsked = false;
let program = null;
let programSocket = null;

function freePort() {
    return new Promise(resolve => {
        const server = net.createServer();
        server.listen(0, () => {
            const port = server.address().port;
            server.close(() => resolve(port));
        });
    });
}

function startProgram(socketPort, webPort) {
    relaunchAsked = false;
    program = spawn('dotnet', ['TimeTracking.dll', `/electronPort=${socketPort}`, `/electronWebPort=${webPort}`],
        { cwd: outputDir, stdio: ['pipe', 'inherit', 'inherit'] });
    program.on('exit', code => {
        program = null;
        if (relaunchAsked) {
            console.log('program relaunched');
            startProgram(socketPort, webPort);
        } else {
            console.log(`program ended (${code})`);
            process.exit(code || 0);
        }
    });
}

function answerProgram(socket) {
    programSocket = socket;
    socket.on('createBrowserWindow', (options, url) => {
        const id = nextWindowId++;
        windows.set(id, { url, minimized: false });
        console.log(`window ${id} opened ${url}`);
        socket.emit('BrowserWindowCreated', id);
    });
    socket.on('browserWindowMinimize', id => setMinimized(id, true));
    socket.on('browserWindowRestore', id => setMinimized(id, false));
    socket.on('browserWindowIsMinimized', id => {
        socket.emit('browserWindow-isMinimized-completed', windows.has(id) && windows.get(id).minimized);
    });
    socket.on('browserWindowDestroy', id => {
        windows.delete(id);
        console.log(`window ${id} closed`);
    });
    socket.on('globalShortcut-register', accelerator => shortcuts.add(accelerator));
    socket.on('globalShortcut-unregisterAll', () => shortcuts.clear());
    socket.on('appGetVersion', () => socket.emit('appGetVersionCompleted', version));
    socket.on('appRelaunch', () => { relaunchAsked = true; });
    socket.on('appExit', () => {
        windows.clear();
        shortcuts.clear();
        if (program) program.kill();
    });
    // Registrations ('register-...') and updater settings ('autoUpdater-...') need no answer.
}

function setMinimized(id, minimized) {
    if (!windows.has(id)) return;
    windows.get(id).minimized = minimized;
    console.log(`window ${id} ${minimized ? 'minimised' : 'restored'}`);
}

(async () => {
    const socketPort = await freePort();
    const webPort = await freePort();
    const server = http.createServer();
    socketIo(server).on('connection', answerProgram);
    server.listen(socketPort, () => startProgram(socketPort, webPort));

    readline.createInterface({ input: process.stdin }).on('line', line => {
        const text = line.trim();
        if (shortcuts.has(text) && programSocket) {
            programSocket.emit('globalShortcut-pressed', text);
        } else if (program) {
            program.stdin.write(text + '\n');
        }
    });
})();
