namespace CalmeFen.AiAnswer;

/// <summary>
/// The scripts the window runs in the AI web pages. Each returns what its C# caller reads: the
/// board bridge answers {ok,text,viaCopy} and image lists, the ChatGPT turn helper prepares,
/// sends and tracks a turn, the Doubao scripts focus, send and copy a draft or reply, and the
/// probes post their page state for debugging.
/// </summary>
public partial class AiAnswerToolWindow
{
    /// <summary>
    /// Keeps the page selection as it stood when the page lost focus (the user clicked into the
    /// window's own bar), and defines the board helpers: that selection, the last reply's text (or
    /// the selection) and its images. Safe to run more than once per document.
    /// </summary>
    private const string CaptureBlurSelectionScript = """
        (() => {
          if (window.__xsBoardBridge) return true;
          window.__xsBoardBridge = true;
          let blurSelection = '';
          const selectionText = () => String(window.getSelection ? window.getSelection() : '').trim();
          window.addEventListener('blur', () => { blurSelection = selectionText(); }, true);
          window.addEventListener('focus', () => { blurSelection = ''; }, true);
          const visible = el => el.getClientRects().length > 0 && !el.closest('[hidden],[aria-hidden="true"]');
          const replies = () => [...document.querySelectorAll(
            '[data-message-author-role="assistant"],[data-testid="receive_message"],[data-role="assistant"]')].filter(visible);
          const lastReply = preferMarks => {
            const all = replies();
            const marked = preferMarks ? all.filter(el => (el.innerText || '').includes('[[start]]')) : [];
            return (marked.length ? marked : all).at(-1) || null;
          };
          const unwrap = text => {
            const parts = [...text.matchAll(/\[\[start\]\]([\s\S]*?)\[\[end\]\]/g)].map(m => m[1].trim()).filter(Boolean);
            return parts.length ? parts.at(-1) : text;
          };
          window.__xsBoardSelection = () => blurSelection || selectionText();
          window.__xsBoardPeekReply = preferMarks => {
            const picked = blurSelection || selectionText();
            if (picked) return { ok: true, text: picked, viaCopy: false };
            const reply = lastReply(preferMarks);
            let text = reply ? (reply.innerText || '').trim() : '';
            if (preferMarks) text = unwrap(text);
            return { ok: text.length > 0, text, viaCopy: false };
          };
          window.__xsBoardGetReplyImages = preferMarks => {
            const reply = lastReply(preferMarks);
            if (!reply) return [];
            return [...reply.querySelectorAll('img')]
              .filter(img => img.naturalWidth >= 32 && img.naturalHeight >= 32)
              .map(img => img.currentSrc || img.src).filter(Boolean).slice(0, 8);
          };
          return true;
        })()
        """;

    /// <summary>
    /// Installed on every ChatGPT document: window.__xsChatGptTurn focuses the composer, prepares a
    /// send (returning its id), presses send once the composer is ready and reports
    /// sent / handled-manually / clicked-unconfirmed / cancelled / not-ready, and tells whether a
    /// reply key is still the latest reply.
    /// </summary>
    private const string ChatGptTurnScript = """
        (() => {
          if (window.__xsChatGptTurn) return;
          const composer = () => document.querySelector('#prompt-textarea')
            || document.querySelector('form [contenteditable="true"]') || document.querySelector('form textarea');
          const sendButton = () => document.querySelector('[data-testid="send-button"],#composer-submit-button');
          const stopButton = () => document.querySelector('[data-testid="stop-button"]');
          const userTurns = () => document.querySelectorAll('[data-message-author-role="user"]').length;
          const replies = () => [...document.querySelectorAll('[data-message-author-role="assistant"]')];
          const keyOf = el => el.getAttribute('data-message-id') || '';
          const sleep = ms => new Promise(r => setTimeout(r, ms));
          const sends = new Map();
          let nextId = 1;
          let tracked = null;
          window.__xsChatGptTurn = {
            focusComposer(send) {
              const el = composer();
              if (!el) return false;
              el.focus();
              return document.activeElement === el || el.contains(document.activeElement);
            },
            prepareSend(args) {
              const id = nextId++;
              tracked = {
                cancelled: false, userTurns: userTurns(), replies: replies().length,
                imagesOnly: !!args.imagesOnly, includeImages: !!args.includeImages,
                imageCount: args.imageCount | 0, prompt: String(args.prompt || '')
              };
              sends.set(id, tracked);
              return id;
            },
            cancelSend(id) {
              const s = sends.get(id);
              if (s) s.cancelled = true;
            },
            async sendWhenReady(id) {
              const s = sends.get(id);
              if (!s) return { status: 'not-ready' };
              const deadline = Date.now() + 60000;
              while (Date.now() < deadline) {
                if (s.cancelled) return { status: 'cancelled' };
                if (userTurns() > s.userTurns) return { status: 'handled-manually' };
                const button = sendButton();
                if (button && !button.disabled && button.getAttribute('aria-disabled') !== 'true') {
                  button.click();
                  for (let i = 0; i < 40; i++) {
                    await sleep(100);
                    if (userTurns() > s.userTurns || stopButton()) return { status: 'sent' };
                  }
                  return { status: 'clicked-unconfirmed' };
                }
                await sleep(150);
              }
              return { status: 'not-ready' };
            },
            tracked: () => tracked,
            isCurrent(key) {
              const last = replies().at(-1);
              return !!last && !!key && keyOf(last) === key;
            }
          };
        })();
        """;

    /// <summary>
    /// Reads the latest ChatGPT reply through the page's own copy button (its clipboard write is
    /// caught, giving Markdown), else its text: generating while the stop button shows, else
    /// copyable with text, images {src, original} and the reply key.
    /// </summary>
    private const string ChatGptNativeCopyScript = """
        (async () => {
          const tracking = window.__xsChatGptTurn?.tracked?.() || null;
          const imagesOnly = !!tracking?.imagesOnly;
          const includeImages = !!tracking?.includeImages;
          if (document.querySelector('[data-testid="stop-button"]'))
            return { status: 'generating', tracking: !!tracking, imagesOnly, includeImages };
          const replies = [...document.querySelectorAll('[data-message-author-role="assistant"]')];
          if (tracking && replies.length <= tracking.replies)
            return { status: 'none', reason: 'no-new-reply', tracking: true };
          const reply = replies.at(-1);
          if (!reply) return { status: 'none', reason: 'no-reply', tracking: !!tracking };
          const key = reply.getAttribute('data-message-id') || '';
          let text = null;
          const turn = reply.closest('article,[data-testid^="conversation-turn"]') || reply.parentElement;
          const copy = turn?.querySelector('[data-testid="copy-turn-action-button"]');
          const clip = navigator.clipboard;
          if (!imagesOnly && copy && clip) {
            let done;
            const copied = new Promise(r => { done = r; });
            try {
              clip.writeText = async t => { done(String(t)); };
              clip.write = async items => {
                for (const item of items)
                  if (item.types.includes('text/plain')) { done(await (await item.getType('text/plain')).text()); return; }
                done(null);
              };
              copy.click();
              text = await Promise.race([copied, new Promise(r => setTimeout(() => r(null), 1500))]);
            } finally {
              delete clip.writeText;
              delete clip.write;
            }
          }
          if (!imagesOnly && text == null) text = (reply.querySelector('.markdown') || reply).innerText || '';
          const images = [...reply.querySelectorAll('img')]
            .filter(img => img.naturalWidth >= 64 && img.naturalHeight >= 64)
            .map(img => ({ src: img.currentSrc || img.src, original: img.closest('a[href]')?.href || '' }))
            .filter(img => img.src).slice(0, 8);
          return { status: 'copyable', tracking: !!tracking, imagesOnly, includeImages, text, images, key };
        })()
        """;

    /// <summary>Debug builds: posts the ChatGPT page state as an xs-chatgpt-probe message.</summary>
    private const string ChatGptProbeScript = """
        (() => {
          try {
            window.chrome?.webview?.postMessage({ kind: 'xs-chatgpt-probe', state: {
              composer: !!document.querySelector('#prompt-textarea'),
              send: !!document.querySelector('[data-testid="send-button"]'),
              stop: !!document.querySelector('[data-testid="stop-button"]'),
              replies: document.querySelectorAll('[data-message-author-role="assistant"]').length,
              turn: !!window.__xsChatGptTurn } });
          } catch (e) { }
        })()
        """;

    /// <summary>Called with a draft id: focuses Doubao's composer and tags it with the id; false when there is none to use.</summary>
    private const string DoubaoFocusDraftScript = """
        (draftId) => {
          const editor = document.querySelector('[data-testid="chat_input_input"]') || document.querySelector('textarea');
          if (!editor || editor.disabled || editor.readOnly || !editor.getClientRects().length) return false;
          editor.focus();
          if (document.activeElement !== editor) return false;
          editor.dataset.xsDraft = draftId;
          return true;
        }
        """;

    /// <summary>
    /// Called with {draftId, images, prompt}: presses Doubao's send button for that draft once the
    /// prompt and the expected images are in it ("clicked"), else "not-ready", or "draft-lost".
    /// </summary>
    private const string DoubaoSendButtonScript = """
        ({ draftId, images, prompt }) => {
          const editor = document.querySelector('[data-xs-draft="' + CSS.escape(draftId) + '"]');
          if (!editor) return 'draft-lost';
          const draft = String(editor.value ?? editor.innerText ?? '');
          const head = String(prompt || '').trim().slice(0, 16);
          if (head && !draft.includes(head)) return 'not-ready';
          const box = editor.closest('[data-testid="chat_input"]') || editor.parentElement?.parentElement || document.body;
          if (box.querySelectorAll('img').length < images) return 'not-ready';
          const button = document.querySelector('[data-testid="chat_input_send_button"]');
          if (!button || button.disabled || button.getAttribute('aria-disabled') === 'true') return 'not-ready';
          button.click();
          delete editor.dataset.xsDraft;
          return 'clicked';
        }
        """;

    /// <summary>
    /// The snapshot of a Doubao reply (the last visible one when none is given) that the meeting
    /// baseline holds: JSON of [message id, text, image sources]; remember keeps the replies now
    /// on the page as old ones.
    /// </summary>
    private const string DoubaoMeetingReplySnapshot = """
        (reply = null, remember = false) => {
          if (!['https://doubao.com','https://www.doubao.com'].includes(location.origin)) return null;
          const replies = [...document.querySelectorAll('[data-testid="receive_message"]')];
          if (remember) window.__xsDoubaoPreviousReplies = new WeakSet(replies);
          reply ??= replies.filter(el =>
            el.getClientRects().length && getComputedStyle(el).visibility === 'visible'
            && !el.closest('[hidden],[aria-hidden="true"]')).at(-1);
          if (!reply) return '';
          const content = reply.cloneNode(true);
          content.querySelectorAll('[data-testid="message_action_bar"],button,[role="button"]').forEach(el => el.remove());
          return JSON.stringify([reply.closest('[data-message-id]')?.getAttribute('data-message-id') || '',
            content.textContent.trim().slice(0,20000),
            [...content.querySelectorAll('img[src]')].slice(0, 8).map(el => el.getAttribute('src').slice(0,1024))]);
        }
        """;

    /// <summary>
    /// Called with {imagesOnly, includeImages, baseline} and the snapshot function: generating
    /// while the reply is still written, nothing while it is still the baseline reply, else a
    /// ticket with the reply's text (through its copy button when it has one) and image sources.
    /// window.__xsDoubaoCopy.current(ticket) then tells whether that reply is still the latest.
    /// </summary>
    private const string DoubaoCopyReplyScript = """
        async ({ imagesOnly, includeImages, baseline }, snapshot) => {
          const visible = el => el.getClientRects().length && getComputedStyle(el).visibility === 'visible'
            && !el.closest('[hidden],[aria-hidden="true"]');
          const lastReply = () => [...document.querySelectorAll('[data-testid="receive_message"]')].filter(visible).at(-1) || null;
          const state = window.__xsDoubaoCopy ??= { ticket: 0, held: new Map() };
          state.current = ticket => { const el = state.held.get(ticket); return !!el && el.isConnected && el === lastReply(); };
          const reply = lastReply();
          if (!reply) return { status: 'none' };
          if (baseline != null && (window.__xsDoubaoPreviousReplies?.has(reply) || snapshot(reply) === baseline))
            return { status: 'waiting' };
          if (!reply.querySelector('[data-testid="message_action_bar"]')
              || document.querySelector('[data-testid="chat_input_stop_button"]'))
            return { status: 'generating' };
          let text = null;
          if (!imagesOnly) {
            const copy = reply.querySelector('[data-testid="message_action_copy"],'
              + '[data-testid="message_action_bar"] [aria-label*="复制"],[data-testid="message_action_bar"] [aria-label*="Copy"]');
            const clip = navigator.clipboard;
            if (copy && clip) {
              let done;
              const copied = new Promise(r => { done = r; });
              try {
                clip.writeText = async t => { done(String(t)); };
                clip.write = async items => {
                  for (const item of items)
                    if (item.types.includes('text/plain')) { done(await (await item.getType('text/plain')).text()); return; }
                  done(null);
                };
                copy.click();
                text = await Promise.race([copied, new Promise(r => setTimeout(() => r(null), 1500))]);
              } finally {
                delete clip.writeText;
                delete clip.write;
              }
            }
            if (text == null) {
              const content = reply.cloneNode(true);
              content.querySelectorAll('[data-testid="message_action_bar"],button,[role="button"]').forEach(el => el.remove());
              text = content.textContent.trim();
            }
          }
          const images = imagesOnly || includeImages
            ? [...reply.querySelectorAll('img[src]')].filter(img => img.naturalWidth >= 64 && img.naturalHeight >= 64)
                .map(img => img.currentSrc || img.src).slice(0, 8)
            : [];
          const ticket = ++state.ticket;
          state.held.set(ticket, reply);
          return { ticket, text, images };
        }
        """;

    /// <summary>Debug builds: posts the Doubao page state as an xs-doubao-probe message.</summary>
    private const string DoubaoProbeScript = """
        (() => {
          try {
            window.chrome?.webview?.postMessage({ kind: 'xs-doubao-probe', state: {
              editor: !!document.querySelector('[data-testid="chat_input_input"]'),
              send: !!document.querySelector('[data-testid="chat_input_send_button"]'),
              replies: document.querySelectorAll('[data-testid="receive_message"]').length } });
          } catch (e) { }
        })()
        """;
}
