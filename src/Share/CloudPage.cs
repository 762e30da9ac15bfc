using System.Net.Http;
using System.Text;

namespace CalmeFen.Share;

/// <summary>
/// The live viewer page that <see cref="WanStrokeSignalHost"/> writes to the cloud share service
/// (<c>live-sessions/{id}/page</c>), and the upload of it. The page joins the <c>hubs/stroke</c> hub
/// as a viewer over a plain WebSocket (SignalR JSON protocol) and draws the packets the host
/// publishes: <c>style</c>, <c>snapBegin</c>/<c>snapEnd</c> and strokes with their points.
/// </summary>
internal static class CloudPage
{
    /// <summary>PUTs the page with the host secret. False when the service refuses it or is unreachable.</summary>
    internal static async Task<bool> TryPutAsync(
        HttpClient http,
        string target,
        string hostSecret,
        string html,
        CancellationToken cancellationToken)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Put, target)
            {
                Content = new StringContent(html, Encoding.UTF8, "text/html"),
            };
            req.Headers.TryAddWithoutValidation("X-Host-Secret", hostSecret);
            using var resp = await http.SendAsync(req, cancellationToken).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient timeout
            return false;
        }
    }

    /// <summary>The viewer page's head and drawing script, which the LAN live view shares.</summary>
    internal const string ViewerHead = """
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>Live board</title>
<style>html,body{margin:0;height:100%;background:#333}canvas{display:block;margin:auto;background:#fff}
#s{position:fixed;left:8px;top:8px;color:#ccc;font:14px sans-serif}</style></head>
<body><div id="s">…</div><canvas id="c"></canvas><script>
const cv=document.getElementById('c'),g=cv.getContext('2d'),st=document.getElementById('s');
let W=1600,H=900,bg='#ffffff',ink='#000000',strokes=[];
function fit(){const k=Math.min(innerWidth/W,innerHeight/H);cv.width=W;cv.height=H;
 cv.style.width=W*k+'px';cv.style.height=H*k+'px';draw();}
function pts(p){const a=p.p||p.pts||p.points||[],o=[];
 if(typeof a[0]==='number'){for(let i=0;i+1<a.length;i+=2)o.push([a[i],a[i+1]]);}
 else for(const q of a)o.push(Array.isArray(q)?q:[q.x??q.X,q.y??q.Y]);
 const n=o.length&&o.every(q=>q[0]<=1&&q[1]<=1);return n?o.map(q=>[q[0]*W,q[1]*H]):o;}
function line(s){const q=s.pts;if(!q.length)return;g.strokeStyle=s.c;g.fillStyle=s.c;g.lineWidth=s.w;
 g.lineCap=g.lineJoin='round';g.beginPath();g.moveTo(q[0][0],q[0][1]);for(const v of q)g.lineTo(v[0],v[1]);
 if(q.length===1){g.arc(q[0][0],q[0][1],s.w/2,0,7);g.fill();}else g.stroke();}
function draw(){g.fillStyle=bg;g.fillRect(0,0,W,H);strokes.forEach(line);}
function packet(p){switch(p.t){
 case 'style':W=p.w||p.width||W;H=p.h||p.height||H;bg=p.bg||p.background||bg;ink=p.color||p.c||ink;fit();return;
 case 'snapBegin':case 'clear':strokes=[];draw();return;
 case 'snapEnd':draw();return;
 case 'remove':case 'erase':strokes=strokes.filter(s=>s.id!==p.id);draw();return;}
 const q=pts(p);if(!q.length)return;
 const s={id:p.id,c:p.c||p.color||ink,w:p.w||p.width||p.size||3,pts:q};strokes.push(s);line(s);}
""";

    internal static string LiveHtml() => ViewerHead + "\n" + """
const RS='\x1e';
const sid=new URLSearchParams(location.search).get('session')||location.pathname.split('/').slice(-2)[0];
function connect(){const u=new URL('../../hubs/stroke',location.href);u.protocol=u.protocol.replace('http','ws');
 const ws=new WebSocket(u);
 ws.onopen=()=>{ws.send('{"protocol":"json","version":1}'+RS);
  ws.send(JSON.stringify({type:1,invocationId:'1',target:'JoinViewer',arguments:[sid]})+RS);};
 ws.onmessage=e=>{for(const f of e.data.split(RS)){if(!f)continue;const m=JSON.parse(f);
  if(m.type===6)ws.send('{"type":6}'+RS);
  else if(m.type===3&&m.invocationId==='1')st.textContent=m.result?'':'—';
  else if(m.type===1&&m.target==='stroke')packet(JSON.parse(m.arguments[0]));
  else if(m.type===1&&m.target==='sessionEnded'){st.textContent='■';ws.onclose=null;ws.close();}}};
 ws.onclose=()=>{st.textContent='…';setTimeout(connect,3000);};}
addEventListener('resize',fit);fit();connect();
</script></body></html>
""";
}
