/*
 * Serves a single-page live viewer over raw TCP on every local interface and pushes text to
 * connected browsers through hand-built WebSocket frames. Each accepted connection runs on its own
 * task, which reads the request headers and then takes one of two paths. It either answers with
 * the embedded HTML page or a 404 and closes, or it completes the WebSocket handshake on /ws and
 * hands the socket to a WsSession. Sessions sit in a list guarded by _wsLock. Broadcasts and the
 * 30-second ping timer copy that list and write outside the lock, and a failed send disposes the
 * session, which then removes itself. Start opens the listener, accept task and timer; Stop tears
 * down the timer, then the sessions, then the listener and accept task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalmeFen.Test
{
    public sealed class SimpleLanHttpServer : IDisposable
    {
        /// <summary>
        /// Null whenever the server is stopped; IsRunning and the accept loop both test this field.
        /// </summary>
        private TcpListener? _listener;
        private CancellationTokenSource? _cts;
        private Task? _acceptLoop;
        /// <summary>
        /// Stays 0 until Start succeeds and keeps the last port after Stop.
        /// </summary>
        private int _port;
        private readonly object _wsLock = new();
        /// <summary>
        /// Open WebSocket sessions; read or changed only under _wsLock, and callers that send copy
        /// it first so no socket write happens while the lock is held.
        /// </summary>
        private readonly List<WsSession> _sessions = new();
        private Timer? _wsKeepAliveTimer;
        /// <summary>
        /// Trimmed JSON sent as the first text frame to each new WebSocket session; null turns the
        /// welcome frame off.
        /// </summary>
        private string? _welcomeStyleUtf8Json;

        public int Port => _port;
        public bool IsRunning => _listener != null;

        public void SetWelcomeStyleJson(string? json)
            => _welcomeStyleUtf8Json = string.IsNullOrWhiteSpace(json) ? null : json.Trim();
        /// <summary>
        /// Viewer page served at / and /index.html. It opens a WebSocket to /ws on the same host
        /// and handles JSON messages whose t is 'style' or 'hidf'. A 'hidf' message is kept in a
        /// history list and drawn at once; a 'style' message, or a window resize, replays the whole
        /// history. Points arrive as normalized coordinates and are mapped into a paper rectangle
        /// letterboxed to the host aspect ratio. A touch whose larger size is at least the erase
        /// threshold, 200 unless the style message sets one, erases instead of drawing.
        /// </summary>
        private const string ViewerHtml = """
<!DOCTYPE html>
<html lang="zh-CN">
<head>
<meta charset="utf-8"/>
<meta name="viewport" content="width=device-width,initial-scale=1"/>
<title>HID 实时预览</title>
<style>
html,body{margin:0;height:100%;background:#1a1a1a;color:#ccc;font-family:Segoe UI,Microsoft YaHei,sans-serif;}
#bar{padding:8px 12px;font-size:13px;border-bottom:1px solid #333;}
#bar.ok{color:#8f8;}#bar.err{color:#f88;}
#wrap{position:absolute;top:40px;left:0;right:0;bottom:0;background:#2a2a2a;}
#paper{position:absolute;left:0;top:0;display:none;pointer-events:none;z-index:0;box-sizing:border-box;border:2px solid #555;border-radius:4px;box-shadow:0 2px 12px rgba(0,0,0,.35);}
canvas{display:block;width:100%;height:100%;touch-action:none;background:transparent;position:relative;z-index:1;}
#eraserIcon{position:absolute;left:0;top:0;display:none;pointer-events:none;z-index:4;width:48px;height:48px;margin-left:-24px;margin-top:-24px;filter:drop-shadow(0 2px 4px rgba(0,0,0,.4));}
#eraserIcon .eraser-body{width:30px;height:18px;margin:12px auto 0;border-radius:4px;background:linear-gradient(160deg,#fce4ec,#f48fb1);border:2px solid #880e4f;transform:rotate(-22deg);transform-origin:center;}
#eraserIcon .eraser-cap{font-size:11px;font-weight:700;color:#4a148c;text-align:center;margin-top:2px;font-family:Microsoft YaHei,sans-serif;text-shadow:0 0 2px #fff;}
</style>
</head>
<body>
<div id="bar">正在连接 WebSocket…</div>
<div id="wrap"><div id="paper"></div><canvas id="cv"></canvas><div id="eraserIcon" aria-hidden="true"><div class="eraser-body"></div><div class="eraser-cap">擦</div></div></div>
<script>
(function(){
  const bar=document.getElementById('bar');
  const canvas=document.getElementById('cv');
  const paper=document.getElementById('paper');
  const eraserIcon=document.getElementById('eraserIcon');
  const ctx=canvas.getContext('2d');
  let isReplay=false;
  let paperBg='#ffffff';
  let hostAspect=null;
  function setHostAspectFromMsg(msg){
    if(msg.ar!=null&&isFinite(msg.ar)&&msg.ar>0){hostAspect=msg.ar;}
  }
  function syncPaperLayer(){
    if(!paper)return;
    const L=boardLayoutCss();
    paper.style.display='block';
    paper.style.left=L.offX+'px';
    paper.style.top=L.offY+'px';
    paper.style.width=L.paperW+'px';
    paper.style.height=L.paperH+'px';
    paper.style.background=paperBg;
  }
  function applySyncColors(msg){
    if(msg.canvasBg){
      paperBg=msg.canvasBg;
    }
    if(msg.pen){
      bar.style.color=msg.pen;
    }
    setHostAspectFromMsg(msg);
    syncPaperLayer();
    if(msg.mmW!=null&&msg.mmH!=null&&isFinite(msg.mmW)&&isFinite(msg.mmH)&&msg.mmW>0&&msg.mmH>0){
      const eth=(msg.eTh!=null&&msg.eTh>0)?Number(msg.eTh):200;
      bar.innerHTML='已连接 · 白底红笔 · 书写区约 <b>'+Number(msg.mmW).toFixed(0)+'</b>×<b>'+Number(msg.mmH).toFixed(0)+'</b> mm · 触点 max(w,h)≥<b>'+eth+'</b> 为板擦（与主机 HID 大面积板擦门限一致）';
    }
  }
  function boardLayoutCss(){
    const r=canvas.parentElement.getBoundingClientRect();
    const cssW=r.width,cssH=r.height;
    if(hostAspect==null||hostAspect<=0){
      const refMin=Math.min(cssW,cssH);
      return{paperW:cssW,paperH:cssH,offX:0,offY:0,cssW,cssH,refMin};
    }
    const viewAR=cssW/cssH;
    let paperW,paperH,offX,offY;
    if(viewAR>hostAspect){
      paperH=cssH;
      paperW=cssH*hostAspect;
      offX=(cssW-paperW)/2;
      offY=0;
    }else{
      paperW=cssW;
      paperH=cssW/hostAspect;
      offX=0;
      offY=(cssH-paperH)/2;
    }
    const refMin=Math.min(paperW,paperH);
    return{paperW,paperH,offX,offY,cssW,cssH,refMin};
  }
  const hidfHistory=[];
  let lastStyleMsg=null;
  const penDown=new Map();
  /** 上一采样点（CSS 像素）；移动时必须「线段 + stroke」才能在抬笔前看到线。 */
  const lastPtByKey=new Map();
  function hidEraseThreshold(){
    const m=lastStyleMsg;
    if(m&&m.eTh!=null&&m.eTh>0)return Number(m.eTh);
    return 200;
  }
  function updateEraserIconFromHidf(msg,L){
    if(!eraserIcon||isReplay)return;
    const eTh=hidEraseThreshold();
    const pts=msg.pts||[];
    let sx=null,sy=null;
    for(let i=0;i<pts.length;i++){
      const t=pts[i],pr=t[1],nx=t[2],ny=t[3],rw=t[4]|0,rh=t[5]|0;
      if(!pr)continue;
      if(Math.max(rw,rh)<eTh)continue;
      sx=nx*L.paperW+L.offX;
      sy=ny*L.paperH+L.offY;
    }
    if(sx!=null){
      const iconSc=Math.max(0.38,Math.min(1,L.refMin/450));
      eraserIcon.style.display='block';
      eraserIcon.style.marginLeft='0';
      eraserIcon.style.marginTop='0';
      eraserIcon.style.left=sx+'px';
      eraserIcon.style.top=sy+'px';
      eraserIcon.style.transformOrigin='center';
      eraserIcon.style.transform='translate(-50%,-50%) scale('+iconSc+')';
    }else{
      eraserIcon.style.display='none';
      eraserIcon.style.transform='';
    }
  }
  function drawHidfOneFrame(msg){
    if(msg.pen)bar.style.color=msg.pen;
    setHostAspectFromMsg(msg);
    syncPaperLayer();
    const L=boardLayoutCss();
    const d=msg.d|0;
    const pts=msg.pts||[];
    const eTh=hidEraseThreshold();
    const baseW=Math.max(1,0.0035*L.refMin);
    const penRgb=(msg.c||(msg.pen||(lastStyleMsg&&lastStyleMsg.pen)||'#e00000'));
    function strokeSeg(lp,px,py,rw,rh){
      const sz=Math.max(rw|0,rh|0);
      const er=sz>=eTh;
      if(er){
        ctx.globalCompositeOperation='destination-out';
        const erBase=0.014*L.refMin;
        const ratio=Math.min(3.2,Math.max(1,sz/Math.max(1,eTh)));
        ctx.lineWidth=erBase*ratio;
        ctx.strokeStyle='rgba(0,0,0,1)';
      }else{
        ctx.globalCompositeOperation='source-over';
        const wMult=Math.min(4,1+sz/800);
        ctx.lineWidth=baseW*wMult;
        ctx.strokeStyle=penRgb;
      }
      ctx.lineCap='round';
      ctx.lineJoin='round';
      ctx.beginPath();
      ctx.moveTo(lp.x,lp.y);
      ctx.lineTo(px,py);
      ctx.stroke();
      ctx.globalCompositeOperation='source-over';
    }
    for(let i=0;i<pts.length;i++){
      const t=pts[i],id=t[0],pr=t[1],nx=t[2],ny=t[3],rw=t[4]|0,rh=t[5]|0;
      const px=nx*L.paperW+L.offX, py=ny*L.paperH+L.offY;
      const k=d+':'+id;
      if(pr){
        const curSz=Math.max(rw,rh);
        if(penDown.get(k)){
          const lp=lastPtByKey.get(k);
          if(lp&&(lp.x!==px||lp.y!==py))strokeSeg(lp,px,py,rw,rh);
          const prevM=lp&&lp.maxSz!=null?lp.maxSz:0;
          lastPtByKey.set(k,{x:px,y:py,maxSz:Math.max(prevM,curSz)});
        }else{
          penDown.set(k,true);
          lastPtByKey.set(k,{x:px,y:py,maxSz:curSz});
        }
      }else if(penDown.get(k)){
        const lp=lastPtByKey.get(k);
        const szLift=Math.max(lp&&lp.maxSz!=null?lp.maxSz:0,rw,rh);
        if(lp&&(lp.x!==px||lp.y!==py))strokeSeg(lp,px,py,szLift,szLift);
        penDown.set(k,false);
        lastPtByKey.delete(k);
      }
    }
    updateEraserIconFromHidf(msg,L);
  }
  function redrawAll(){
    isReplay=true;
    if(eraserIcon)eraserIcon.style.display='none';
    const r=canvas.parentElement.getBoundingClientRect();
    const dpr=Math.min(window.devicePixelRatio||1,2);
    canvas.width=Math.max(1,Math.floor(r.width*dpr));
    canvas.height=Math.max(1,Math.floor(r.height*dpr));
    ctx.setTransform(dpr,0,0,dpr,0,0);
    syncPaperLayer();
    ctx.clearRect(0,0,r.width,r.height);
    penDown.clear();
    lastPtByKey.clear();
    if(lastStyleMsg)applySyncColors(lastStyleMsg);
    for(let i=0;i<hidfHistory.length;i++)drawHidfOneFrame(hidfHistory[i]);
    isReplay=false;
  }
  let resizeTimer;
  function scheduleResize(){clearTimeout(resizeTimer);resizeTimer=setTimeout(redrawAll,100);}
  window.addEventListener('resize',scheduleResize);
  redrawAll();
  const proto=location.protocol==='https:'?'wss:':'ws:';
  const ws=new WebSocket(proto+'//'+location.host+'/ws');
  ws.onopen=function(){bar.innerHTML='已连接：白底红笔，<code>hidf</code> 实时画线';bar.className='ok';};
  ws.onerror=function(){bar.textContent='WebSocket 错误';bar.className='err';};
  ws.onclose=function(){bar.textContent='WebSocket 已断开';bar.className='err';};
  ws.onmessage=function(ev){
    try{
      const msg=JSON.parse(ev.data);
      if(msg.t==='style'){lastStyleMsg=msg;applySyncColors(msg);redrawAll();return;}
      if(msg.t==='hidf'){hidfHistory.push(msg);drawHidfOneFrame(msg);return;}
    }catch(e){}
  };
})();
</script>
</body>
</html>
""";
        
        /// <summary>广播 WebSocket <b>Ping</b>（空负载），减轻投屏/校园网静默断连。</summary>
        private void BroadcastWebSocketPingKeepAlive()
        {
            // Returns early after Stop, so a timer tick already queued does nothing.
            if (_listener == null)
                return;
            List<WsSession> list;
            lock (_wsLock)
            {
                if (_sessions.Count == 0)
                    return;
                // Copy taken under the lock; the pings below are written without holding _wsLock,
                // so a slow socket cannot block registration or removal.
                list = new List<WsSession>(_sessions);
            }

            foreach (var s in list)
            {
                try
                {
                    s.TrySend(EmptyServerPingFrame);
                }
                catch
                {
                    // A failed ping closes the socket and takes the session out of _sessions
                    // through RemoveSession.
                    s.DisposeQuietly();
                }
            }
        }

        /// <summary>RFC 6455 服务端 <b>Ping</b>（FIN + opcode 0x9，无掩码，负载长度 0）。</summary>
        private static readonly byte[] EmptyServerPingFrame = new byte[] { 0x89, 0x00 };

        public void Start(int port)
        {
            // A second Start while running is ignored, even with a different port; Stop must run
            // first to rebind.
            if (_listener != null)
                return;
            // Port 0 is rejected, so the server always listens on an explicit port in 1..65535.
            ArgumentOutOfRangeException.ThrowIfLessThan(port, 1);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 65535);

            // IPAddress.Any binds every interface, so other machines on the LAN can reach the
            // viewer; the backlog below is 32 pending connections.
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start(32);
            _port = port;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // The accept loop blocks on AcceptTcpClient, so it runs on a pool thread and Start
            // returns at once.
            _acceptLoop = Task.Run(() => AcceptLoop(token), token);
            
            // Replaces any earlier timer, so only one keep-alive ticks per server.
            _wsKeepAliveTimer?.Dispose();
            // First ping after 30 s, then every 30 s. The server is passed as state to a static
            // lambda, so the callback captures nothing.
            _wsKeepAliveTimer = new Timer(
                static o => ((SimpleLanHttpServer)o!).BroadcastWebSocketPingKeepAlive(),
                this,
                TimeSpan.FromSeconds(30),
                TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// 服务端 RFC 6455 <b>WebSocket 文本帧</b>（与 <see cref="BroadcastUtf8"/> 同格式，用于单客户端起始补帧）。
        /// </summary>
        internal static byte[] BuildServerTextFrame(byte[] payload)
        {
            // Frame layout: 0x81 (FIN plus text opcode), then the length, then the payload with no
            // mask. Examples: 5 bytes gives 0x81 0x05; 300 bytes gives 0x81 0x7E 0x01 0x2C; 70000
            // bytes gives 0x81 0x7F and eight big-endian length bytes.
            int len = payload.Length;
            using var ms = new MemoryStream(10 + len);
            ms.WriteByte(0x81);
            if (len < 126)
                ms.WriteByte((byte)len);
            else if (len < 65536)
            {
                ms.WriteByte(126);
                ms.WriteByte((byte)(len >> 8));
                ms.WriteByte((byte)len);
            }
            else
            {
                ms.WriteByte(127);
                for (int i = 7; i >= 0; i--)
                    ms.WriteByte((byte)((long)len >>> (i * 8)));
            }

            ms.Write(payload, 0, len);
            return ms.ToArray();
        }

        /// <summary>写入一条服务端→浏览器的 WebSocket 文本帧（UTF-8）。</summary>
        public void BroadcastUtf8(string text)
        {
            // Null or empty text sends nothing, and no empty frame goes out.
            if (string.IsNullOrEmpty(text))
                return;
            byte[] payload = Encoding.UTF8.GetBytes(text);
            // The frame is built once and the same array is written to every session.
            byte[] frame = BuildServerTextFrame(payload);

            List<WsSession> snapshot;
            lock (_wsLock)
            {
                if (_sessions.Count == 0)
                    return;
                snapshot = new List<WsSession>(_sessions);
            }

            foreach (var s in snapshot)
            {
                try
                {
                    s.TrySend(frame);
                }
                catch
                {
                    // A session whose send throws is closed and removed, and the remaining
                    // sessions still receive the frame.
                    s.DisposeQuietly();
                }
            }
        }

        public void Stop()
        {
            // The timer goes first, so no ping is sent to sockets that are being closed.
            try { _wsKeepAliveTimer?.Dispose(); } catch { }
            _wsKeepAliveTimer = null;
            
            List<WsSession> snapshot;
            lock (_wsLock)
            {
                snapshot = new List<WsSession>(_sessions);
                // The list is cleared under the lock. The DisposeQuietly calls below then find
                // nothing to remove, and new upgrades land in an empty list.
                _sessions.Clear();
            }

            foreach (var s in snapshot)
                s.DisposeQuietly();

            // Cancel comes before the listener stops. When the blocked AcceptTcpClient throws, the
            // loop then sees cancellation or a null listener and exits.
            try { _cts?.Cancel(); } catch { }
            try { _listener?.Stop(); } catch { }
            // Waits at most 2 s for the accept loop; exceptions from a cancelled or faulted task
            // are swallowed.
            try { _acceptLoop?.Wait(TimeSpan.FromSeconds(2)); } catch { }
            // Cleared last; after this Start can be called again.
            _listener = null;
            _cts?.Dispose();
            _cts = null;
            _acceptLoop = null;
        }

        private void AcceptLoop(CancellationToken token)
        {
            // Each pass re-reads _listener, so clearing it in Stop ends the loop even if the token
            // check is missed.
            while (!token.IsCancellationRequested && _listener != null)
            {
                TcpClient? client = null;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (ObjectDisposedException)
                {
                    // The listener was disposed by Stop, so the loop ends.
                    break;
                }
                catch (SocketException)
                {
                    // A socket error while still running is skipped: client stays null and the
                    // loop accepts again.
                    if (token.IsCancellationRequested || _listener == null)
                        break;
                }

                if (client != null)
                {
                    var c = client;
                    // Each client runs on its own task, so one slow request does not hold up
                    // accept. CancellationToken.None lets started handlers finish after Stop.
                    _ = Task.Run(() => HandleClientSafe(c), CancellationToken.None);
                }
            }
        }

        private void HandleClientSafe(TcpClient client)
        {
            try
            {
                // HandleClient throws on read or write timeouts and socket errors; this wrapper
                // disposes the client so the socket is not left open.
                HandleClient(client);
            }
            catch
            {
                try { client.Dispose(); } catch { }
            }
        }

        private void HandleClient(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            // These 60 s timeouts cover only the HTTP request phase; the WebSocket upgrade
            // replaces them.
            stream.ReadTimeout = 60_000;
            stream.WriteTimeout = 60_000;

            var reqBuf = new List<byte>(4096);
            var chunk = new byte[2048];
            // Headers are read until the blank line or about 64 KiB. The size check runs before
            // each read, so the buffer can exceed 65536 by up to one chunk. If no blank line
            // arrives by then, parsing goes ahead with what was read.
            while (reqBuf.Count < 65536)
            {
                int n = stream.Read(chunk, 0, chunk.Length);
                // The peer closed before sending a full request, so the connection is dropped with
                // no response.
                if (n <= 0)
                {
                    stream.Dispose();
                    client.Dispose();
                    return;
                }

                for (int k = 0; k < n; k++)
                    reqBuf.Add(chunk[k]);

                // The scan restarts from byte 0 after each chunk, so a CRLFCRLF split across two
                // reads is still found.
                if (IndexOfHeaderEnd(reqBuf) >= 0)
                    break;
            }

            // ASCII decoding turns any non-ASCII byte into '?'; only the request line and header
            // names and values are used.
            string ascii = Encoding.ASCII.GetString(reqBuf.ToArray());
            string path = ParseRequestPath(ascii);

            // When the upgrade succeeds, the socket now belongs to a WsSession, so it must not be
            // closed here.
            if (TryHandleWebSocketUpgrade(client, stream, path, ascii))
                return;

            byte[] body;
            string status;
            string contentType;

            // "/" must match exactly, while "/index.html" ignores case. A failed /ws upgrade also
            // ends up here and gets a 404.
            if (path == "/" || string.Equals(path, "/index.html", StringComparison.OrdinalIgnoreCase))
            {
                body = Encoding.UTF8.GetBytes(ViewerHtml);
                status = "200 OK";
                contentType = "text/html; charset=utf-8";
            }
            else
            {
                body = Encoding.UTF8.GetBytes("Not Found");
                status = "404 Not Found";
                contentType = "text/plain; charset=utf-8";
            }

            // Connection: close with an exact Content-Length: one request per connection, and the
            // socket is closed right after the body.
            string respHead =
                $"HTTP/1.1 {status}\r\n" +
                $"Content-Type: {contentType}\r\n" +
                $"Content-Length: {body.Length}\r\n" +
                "Connection: close\r\n" +
                "\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(respHead);
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
            stream.Dispose();
            client.Dispose();
        }

        private bool TryHandleWebSocketUpgrade(TcpClient client, NetworkStream stream, string path, string headersAscii)
        {
            // Path, Upgrade, Connection and key are all required; if any is missing, the caller
            // serves the request as plain HTTP instead.
            if (!path.Equals("/ws", StringComparison.OrdinalIgnoreCase))
                return false;
            if (!ContainsHeaderIgnoreCase(headersAscii, "Upgrade:", "websocket"))
                return false;
            // Substring match, so a header such as "Connection: keep-alive, Upgrade" passes.
            if (!ContainsHeaderIgnoreCase(headersAscii, "Connection:", "Upgrade"))
                return false;

            string? key = GetHeaderValueIgnoreCase(headersAscii, "Sec-WebSocket-Key:");
            // A key header with an empty value counts as missing.
            if (string.IsNullOrEmpty(key))
                return false;

            string acceptVal = ComputeWebSocketAccept(key.Trim());
            string respHead =
                "HTTP/1.1 101 Switching Protocols\r\n" +
                "Upgrade: websocket\r\n" +
                "Connection: Upgrade\r\n" +
                $"Sec-WebSocket-Accept: {acceptVal}\r\n" +
                "\r\n";
            byte[] respBytes = Encoding.ASCII.GetBytes(respHead);
            // The 101 response must be written before the session exists, so no broadcast frame
            // can reach the browser before the handshake completes.
            stream.Write(respBytes, 0, respBytes.Length);
            stream.Flush();

            // The 60 s read timeout would drop viewers that never send anything. Idle
            // sessions are kept alive by the ping timer instead. The write timeout stays, so a
            // viewer that stops reading cannot hold _sendLock forever.
            stream.ReadTimeout = System.Threading.Timeout.Infinite;
            stream.WriteTimeout = 60_000;
            try
            {
                // Sets the same timeouts on the socket itself; any failure here is ignored and
                // leaves the stream settings in force.
                client.ReceiveTimeout = System.Threading.Timeout.Infinite;
                client.SendTimeout = 60_000;
            }
            catch { }

            var session = new WsSession(this, client, stream);
            lock (_wsLock)
                _sessions.Add(session);

            TrySendWelcomeStyleToSession(session);

            // The read pump owns the rest of the connection's life: it answers pings and disposes
            // the session when the browser closes or the stream fails.
            _ = Task.Run(() => session.RunReadPump());

            return true;
        }

        private void TrySendWelcomeStyleToSession(WsSession session)
        {
            // The field is read once into a local, so a concurrent SetWelcomeStyleJson cannot swap
            // the value between the check and the send.
            string? j = _welcomeStyleUtf8Json;
            if (string.IsNullOrEmpty(j))
                return;
            try
            {
                byte[] pl = Encoding.UTF8.GetBytes(j);
                session.TrySend(BuildServerTextFrame(pl));
            }
            catch
            {
                /* 勿影响已入会连接 */
            }
        }

        private void RemoveSession(WsSession s)
        {
            lock (_wsLock)
                _sessions.Remove(s);
        }

        private static string ParseRequestPath(string ascii)
        {
            // Only the request line is parsed, and only GET requests. Any other method or a
            // malformed line yields "/", which serves the viewer page.
            string path = "/";
            int lineEnd = ascii.IndexOf("\r\n", StringComparison.Ordinal);
            if (lineEnd > 0)
            {
                string first = ascii[..lineEnd];
                if (first.StartsWith("GET ", StringComparison.Ordinal))
                {
                    int sp2 = first.IndexOf(' ', 4);
                    if (sp2 > 4)
                    {
                        // Takes the text between "GET " and the next space, then drops any query
                        // string. For example, "GET /ws?x=1 HTTP/1.1" gives "/ws".
                        path = first.Substring(4, sp2 - 4);
                        int q = path.IndexOf('?');
                        if (q >= 0)
                            path = path[..q];
                    }
                }
            }

            return path;
        }

        private static bool ContainsHeaderIgnoreCase(string headers, string headerPrefix, string valueSubstring)
        {
            // The request line is scanned too, but it only matches if it happens to start with the
            // header prefix.
            foreach (string line in headers.Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
            {
                string t = line.Trim();
                if (t.Length == 0)
                    continue;
                if (!t.StartsWith(headerPrefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                int ci = t.IndexOf(':');
                if (ci < 0)
                    continue;
                string val = t[(ci + 1)..].Trim();
                // The value only has to contain the text, ignoring case. "Upgrade: WebSocket"
                // matches "websocket", as does any longer value that includes it.
                if (val.IndexOf(valueSubstring, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        private static string? GetHeaderValueIgnoreCase(string headers, string headerNameWithColon)
        {
            foreach (string line in headers.Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
            {
                string t = line.Trim();
                // The first line with that name wins, and the rest of the line is returned
                // trimmed.
                if (t.StartsWith(headerNameWithColon, StringComparison.OrdinalIgnoreCase))
                    return t[headerNameWithColon.Length..].Trim();
            }

            return null;
        }

        private static string ComputeWebSocketAccept(string secWebSocketKey)
        {
            const string magic = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
            // The accept value is Base64 of the SHA-1 of the trimmed client key plus the fixed
            // GUID from RFC 6455. Browsers reject the upgrade unless it matches.
            byte[] h = System.Security.Cryptography.SHA1.HashData(Encoding.ASCII.GetBytes(secWebSocketKey + magic));
            return Convert.ToBase64String(h);
        }

        /// <summary>
        /// One object per upgraded connection, and it alone closes the client and stream. _sendLock
        /// keeps frames from broadcasts, pings, pongs and the welcome message from interleaving on
        /// the wire.
        /// </summary>
        private sealed class WsSession
        {
            private readonly SimpleLanHttpServer _owner;
            private readonly TcpClient _client;
            private readonly NetworkStream _stream;
            /// <summary>
            /// Volatile, so the check without a lock in TrySend and DisposeQuietly sees a dispose
            /// made on another thread.
            /// </summary>
            private volatile bool _disposed;
            private readonly object _sendLock = new();

            public WsSession(SimpleLanHttpServer owner, TcpClient client, NetworkStream stream)
            {
                _owner = owner;
                _client = client;
                _stream = stream;
            }

            public void TrySend(byte[] frame)
            {
                // The first check skips the lock for dead sessions. The second one, under the
                // lock, catches a dispose that raced in between.
                if (_disposed)
                    return;
                lock (_sendLock)
                {
                    if (_disposed)
                        return;
                    // Write errors propagate to the caller, which disposes the session. The 60 s
                    // write timeout bounds how long a stalled reader can hold _sendLock.
                    _stream.Write(frame, 0, frame.Length);
                    _stream.Flush();
                }
            }

            public void RunReadPump()
            {
                try
                {
                    // Runs until a read fails or a close frame arrives. An exception, including
                    // one caused by Stop closing the stream, lands in the empty catch, and the
                    // finally removes the session.
                    while (!_disposed && TryReadOneClientFrameAndRespond(_stream))
                    {
                    }
                }
                catch
                {
                }
                finally
                {
                    DisposeQuietly();
                }
            }

            /// <summary>
            /// 浏览器发往服务端的 WebSocket 帧带掩码，读取后需对 payload 异或还原（RFC 6455）。
            /// 同时及时读空对端 Ping/Close：收到 Ping 回 Pong，收到 Close 结束读取。
            /// </summary>
            private bool TryReadOneClientFrameAndRespond(NetworkStream stream)
            {
                byte[] hdr = new byte[2];
                if (!TryReadExact(stream, hdr, 2))
                    return false;

                // Only the low four bits of the first byte (the opcode) and the second byte are
                // used. FIN is ignored, so each frame is handled on its own.
                int opcode = hdr[0] & 0x0F;
                bool masked = (hdr[1] & 0x80) != 0;
                long len = hdr[1] & 0x7F;
                if (len == 126)
                {
                    var e = new byte[2];
                    if (!TryReadExact(stream, e, 2))
                        return false;
                    // 16-bit big-endian length. For example, bytes 0x01 0x2C give 300.
                    len = (e[0] << 8) | e[1];
                }
                else if (len == 127)
                {
                    var e = new byte[8];
                    if (!TryReadExact(stream, e, 8))
                        return false;
                    ulong u = 0UL;
                    for (int i = 0; i < 8; i++)
                        u = (u << 8) | e[i];
                    // A 64-bit length above int.MaxValue ends the session, because the payload
                    // array is indexed by int.
                    if (u > int.MaxValue)
                        return false;
                    len = (long)u;
                }

                var mask = new byte[4];
                // The four mask bytes follow the length and come before the payload, so they must
                // be read in this order.
                if (masked && !TryReadExact(stream, mask, 4))
                    return false;
                // A payload over 1 MiB ends the session instead of allocating the buffer.
                if (len < 0 || len > 1_048_576)
                    return false;

                int n = (int)len;
                var payload = n == 0 ? Array.Empty<byte>() : new byte[n];
                if (n > 0 && !TryReadExact(stream, payload, n))
                    return false;
                if (masked && n > 0)
                {
                    for (int i = 0; i < n; i++)
                        payload[i] ^= mask[i % 4];
                }

                // A close frame (0x8) makes the pump stop, which disposes the session.
                if (opcode == 0x8)
                    return false;
                if (opcode == 0x9)
                {
                    byte[] pong = BuildPongFrame(payload);
                    // The pong carries the ping payload back. It goes through TrySend, so it waits
                    // its turn behind any broadcast frame being written.
                    TrySend(pong);
                }

                return true;
            }

            private static byte[] BuildPongFrame(byte[] pingPayload)
            {
                // Same length encoding as BuildServerTextFrame; only the first byte differs, 0x8A
                // for FIN plus pong opcode.
                int len = pingPayload.Length;
                using var ms = new MemoryStream(10 + len);
                ms.WriteByte(0x8A);
                if (len < 126)
                    ms.WriteByte((byte)len);
                else if (len < 65536)
                {
                    ms.WriteByte(126);
                    ms.WriteByte((byte)(len >> 8));
                    ms.WriteByte((byte)len);
                }
                else
                {
                    ms.WriteByte(127);
                    for (int i = 7; i >= 0; i--)
                        ms.WriteByte((byte)((long)len >>> (i * 8)));
                }

                if (len > 0)
                    ms.Write(pingPayload, 0, len);
                return ms.ToArray();
            }

            private static bool TryReadExact(NetworkStream stream, byte[] buf, int count)
            {
                int off = 0;
                while (off < count)
                {
                    // Read may return fewer bytes than asked, so the loop keeps reading until
                    // count bytes arrive. A return of 0 means the peer closed, and the result is
                    // false.
                    int r = stream.Read(buf, off, count - off);
                    if (r <= 0)
                        return false;
                    off += r;
                }

                return true;
            }

            public void DisposeQuietly()
            {
                if (_disposed)
                    return;
                // Setting _disposed under _sendLock waits for any write in progress. Only the
                // first caller gets past the second check and does the cleanup.
                lock (_sendLock)
                {
                    if (_disposed)
                        return;
                    _disposed = true;
                }

                // Called after _sendLock is released, so _wsLock and _sendLock are never held
                // together here.
                _owner.RemoveSession(this);
                try
                {
                    _stream.Dispose();
                }
                catch
                {
                }

                try
                {
                    _client.Dispose();
                }
                catch
                {
                }
            }
        }

        private static int IndexOfHeaderEnd(List<byte> buf)
        {
            // Returns the index just past the first CRLFCRLF. For "GET / HTTP/1.1\r\n\r\n" (18
            // bytes) it returns 18, and it returns -1 when the blank line has not arrived yet.
            for (int i = 0; i + 3 < buf.Count; i++)
            {
                if (buf[i] == 13 && buf[i + 1] == 10 && buf[i + 2] == 13 && buf[i + 3] == 10)
                    return i + 4;
            }

            return -1;
        }

        /// <summary>
        /// Stop checks every member for null before use, so disposing a stopped or never-started
        /// server does nothing harmful.
        /// </summary>
        public void Dispose() => Stop();
    }
}
