// The page side of DorviNor: the functions the screens call through IJSRuntime, the on-screen
// keyboard, the barcode-scanner listener and the report to the window when the screen stops
// drawing. Every call from .NET is wrapped there in try/catch, but a function here still never
// throws: a failing call must not stop a screen.
(function () {
    "use strict";

    // A .NET reference can be disposed at any time (a screen closed); its calls then fail quietly.
    function call(ref, method, ...args) {
        try { return ref.invokeMethodAsync(method, ...args).catch(() => { }); } catch { return Promise.resolve(); }
    }

    // ----- Text boxes --------------------------------------------------------------------

    const textTypes = ["text", "search", "tel", "number", "email", "password", "url"];

    function isTextBox(el) {
        if (!el || el.disabled || el.readOnly) return false;
        if (el.tagName === "TEXTAREA") return true;
        return el.tagName === "INPUT" && textTypes.includes((el.type || "text").toLowerCase());
    }

    // Types into a box the way a key press would, so Blazor's oninput handlers see the new text.
    function typeInto(el, text) {
        try { el.setRangeText(text, el.selectionStart, el.selectionEnd, "end"); }
        catch { el.value += text; }   // number and email boxes have no selection
        el.dispatchEvent(new Event("input", { bubbles: true }));
    }

    function eraseIn(el) {
        try {
            let start = el.selectionStart, end = el.selectionEnd;
            if (start === end && start > 0) start--;
            el.setRangeText("", start, end, "end");
        }
        catch { el.value = el.value.slice(0, -1); }
        el.dispatchEvent(new Event("input", { bubbles: true }));
    }

    function pressEnter(el) {
        if (el.tagName === "TEXTAREA") { typeInto(el, "\n"); return; }
        for (const type of ["keydown", "keyup"])
            el.dispatchEvent(new KeyboardEvent(type, { key: "Enter", code: "Enter", keyCode: 13, bubbles: true }));
    }

    // ----- Pictures ----------------------------------------------------------------------

    // Opens the file chooser and resolves with the chosen file, or null when cancelled.
    function chooseImageFile() {
        return new Promise(resolve => {
            const input = document.createElement("input");
            input.type = "file";
            input.accept = "image/*";
            let done = false;
            const finish = file => { if (!done) { done = true; resolve(file); } };
            input.addEventListener("change", () => finish(input.files && input.files[0] || null));
            input.addEventListener("cancel", () => finish(null));
            // Older engines fire no "cancel": the window getting focus back with no file means one.
            window.addEventListener("focus", () => setTimeout(() => finish(input.files && input.files[0] || null), 1000), { once: true });
            input.click();
        });
    }

    function loadImage(file) {
        return new Promise((resolve, reject) => {
            const url = URL.createObjectURL(file);
            const img = new Image();
            img.onload = () => { URL.revokeObjectURL(url); resolve(img); };
            img.onerror = () => { URL.revokeObjectURL(url); reject(new Error("This file is not a picture.")); };
            img.src = url;
        });
    }

    function canvasOf(width, height) {
        const canvas = document.createElement("canvas");
        canvas.width = Math.max(1, Math.round(width));
        canvas.height = Math.max(1, Math.round(height));
        return canvas;
    }

    const nearWhite = (d, i) => d[i] > 235 && d[i + 1] > 235 && d[i + 2] > 235;

    // Clears the white background that touches the picture's edges, leaving white inside the item.
    function clearWhiteBackground(data, w, h) {
        const d = data.data, seen = new Uint8Array(w * h), stack = [];
        for (let x = 0; x < w; x++) stack.push(x, (h - 1) * w + x);
        for (let y = 0; y < h; y++) stack.push(y * w, y * w + w - 1);
        while (stack.length) {
            const p = stack.pop();
            if (seen[p]) continue;
            seen[p] = 1;
            if (!nearWhite(d, p * 4)) continue;
            d[p * 4 + 3] = 0;
            const x = p % w;
            if (x > 0) stack.push(p - 1);
            if (x < w - 1) stack.push(p + 1);
            if (p >= w) stack.push(p - w);
            if (p < w * (h - 1)) stack.push(p + w);
        }
    }

    // Trims empty margins, optionally drops a white background and centres the rest on a square.
    function makeIcon(img, px, removeBg) {
        const w = img.naturalWidth, h = img.naturalHeight;
        const work = canvasOf(w, h), ctx = work.getContext("2d");
        ctx.drawImage(img, 0, 0);
        const data = ctx.getImageData(0, 0, w, h), d = data.data;
        if (removeBg) { clearWhiteBackground(data, w, h); ctx.putImageData(data, 0, 0); }

        let left = w, top = h, right = -1, bottom = -1;
        for (let y = 0; y < h; y++)
            for (let x = 0; x < w; x++) {
                const i = (y * w + x) * 4;
                if (d[i + 3] < 16 || nearWhite(d, i)) continue;
                if (x < left) left = x;
                if (x > right) right = x;
                if (y < top) top = y;
                if (y > bottom) bottom = y;
            }
        if (right < 0) { left = 0; top = 0; right = w - 1; bottom = h - 1; }

        const cw = right - left + 1, ch = bottom - top + 1, scale = px / Math.max(cw, ch);
        const out = canvasOf(px, px);
        out.getContext("2d").drawImage(work, left, top, cw, ch,
            (px - cw * scale) / 2, (px - ch * scale) / 2, cw * scale, ch * scale);
        return out.toDataURL("image/png");
    }

    let lastIconPicture = null;   // the original of the last pickIcon, for reprocessIcon

    // ----- TouchScroller -----------------------------------------------------------------

    function pages(el) {
        const view = Math.max(1, el.clientHeight);
        const total = Math.max(1, Math.ceil(el.scrollHeight / view));
        const atEnd = el.scrollTop + view >= el.scrollHeight - 2;
        const page = atEnd ? total : Math.min(total, Math.floor(el.scrollTop / view + 0.5) + 1);
        return [page, total];
    }

    // Touch screens that act like a mouse, and the mouse itself, scroll by dragging the list.
    // A drag longer than a few pixels swallows the click that would follow it.
    function dragToScroll(el) {
        let startY = 0, startTop = 0, down = false, dragged = false;
        el.addEventListener("pointerdown", e => {
            if (e.pointerType === "touch" || e.button !== 0) return;
            down = true; dragged = false; startY = e.clientY; startTop = el.scrollTop;
        });
        el.addEventListener("pointermove", e => {
            if (!down) return;
            const dy = e.clientY - startY;
            if (Math.abs(dy) > 6) dragged = true;
            if (dragged) el.scrollTop = startTop - dy;
        });
        window.addEventListener("pointerup", () => { down = false; });
        el.addEventListener("click", e => {
            if (dragged) { e.stopPropagation(); e.preventDefault(); dragged = false; }
        }, true);
    }

    // ----- Activity, outside taps --------------------------------------------------------

    let activityRef = null, lastActivity = 0, activityHooked = false;
    const outsideTaps = new Map();

    window.dorvinor = {
        focus(el) { try { el.focus(); } catch { } },

        focusEnd(el) {
            try {
                el.focus();
                const end = (el.value || "").length;
                el.setSelectionRange(end, end);
            } catch { }
        },

        info(el) {
            try { return pages(el); } catch { return [1, 1]; }
        },

        scrollPage(el, direction) {
            try {
                const [page, total] = pages(el);
                const target = Math.min(total, Math.max(1, page + direction));
                el.scrollTo({ top: (target - 1) * el.clientHeight, behavior: "smooth" });
                return [target, total];
            } catch { return [1, 1]; }
        },

        toTop(el) { try { el.scrollTop = 0; } catch { } },

        watch(el, ref) {
            try {
                let queued = false;
                const report = () => {
                    if (queued) return;
                    queued = true;
                    requestAnimationFrame(() => {
                        queued = false;
                        // The list is gone: stop watching it.
                        if (!el.isConnected) { resize.disconnect(); mutation.disconnect(); return; }
                        const [page, total] = pages(el);
                        call(ref, "OnScrolled", page, total);
                    });
                };
                const resize = new ResizeObserver(report);
                const mutation = new MutationObserver(report);
                resize.observe(el);
                mutation.observe(el, { childList: true, subtree: true });
                el.addEventListener("scroll", report, { passive: true });
                dragToScroll(el);
                report();
            } catch { }
        },

        watchActivity(ref) {
            // Each sign-in brings a new IdleWatcher: the newest reference replaces the old one.
            activityRef = ref;
            if (activityHooked) return;
            activityHooked = true;
            const seen = () => {
                const now = Date.now();
                if (!activityRef || now - lastActivity < 5000) return;
                lastActivity = now;
                call(activityRef, "Activity");
            };
            for (const type of ["pointerdown", "pointermove", "keydown", "wheel", "touchstart"])
                document.addEventListener(type, seen, { capture: true, passive: true });
        },

        onOutsideTap(el, ref) {
            dorvinor.offOutsideTap(el);
            const handler = e => { if (el.isConnected && !el.contains(e.target)) call(ref, "CloseFromOutside"); };
            outsideTaps.set(el, handler);
            document.addEventListener("pointerdown", handler, true);
        },

        offOutsideTap(el) {
            const handler = outsideTaps.get(el);
            if (handler) document.removeEventListener("pointerdown", handler, true);
            outsideTaps.delete(el);
        },

        async pickPicture(maxPx) {
            try {
                const file = await chooseImageFile();
                if (!file) return "";
                const img = await loadImage(file);
                const scale = Math.min(1, maxPx / Math.max(img.naturalWidth, img.naturalHeight));
                const canvas = canvasOf(img.naturalWidth * scale, img.naturalHeight * scale);
                canvas.getContext("2d").drawImage(img, 0, 0, canvas.width, canvas.height);
                // PNG keeps a logo's transparency; photos are far smaller as JPEG.
                return file.type === "image/png" ? canvas.toDataURL("image/png") : canvas.toDataURL("image/jpeg", 0.9);
            } catch (e) { return "ERROR:" + (e && e.message || e); }
        },

        async pickIcon(px, removeBg) {
            try {
                const file = await chooseImageFile();
                if (!file) return "";
                lastIconPicture = await loadImage(file);
                return makeIcon(lastIconPicture, px, removeBg);
            } catch (e) { return "ERROR:" + (e && e.message || e); }
        },

        async reprocessIcon(px, removeBg) {
            try { return lastIconPicture ? makeIcon(lastIconPicture, px, removeBg) : ""; }
            catch (e) { return "ERROR:" + (e && e.message || e); }
        },
    };

    // ----- On-screen keyboard ------------------------------------------------------------

    const letterRows = ["1234567890", "qwertyuiop", "asdfghjkl", "zxcvbnm@.-"];
    const numberRows = ["789", "456", "123", ".0"];
    let oskAllowed = true;      // the POS setting (dorvinorKeyboard.setEnabled)
    let oskMode = "touch";      // the device setting: "off", "touch" or "always" (any pointer too)
    let oskPanel = null, oskTarget = null, oskShift = false, lastPointer = "mouse", typedInto = null;

    function oskKey(label, action, wide) {
        const key = document.createElement("button");
        key.type = "button";
        key.className = "osk-key" + (wide ? " osk-wide" : "");
        key.textContent = label;
        key.addEventListener("click", action);
        return key;
    }

    function oskTyped(el) { typedInto = el; }

    function buildOsk(numeric) {
        oskPanel.replaceChildren();
        const rows = numeric ? numberRows : letterRows;
        for (const chars of rows) {
            const row = document.createElement("div");
            row.className = "osk-row";
            for (const ch of chars) {
                const shown = oskShift ? ch.toUpperCase() : ch;
                row.append(oskKey(shown, () => { typeInto(oskTarget, shown); oskTyped(oskTarget); }));
            }
            oskPanel.append(row);
        }
        const last = document.createElement("div");
        last.className = "osk-row";
        if (!numeric) {
            last.append(oskKey("⇧", () => { oskShift = !oskShift; buildOsk(false); }));
            last.append(oskKey(" ", () => { typeInto(oskTarget, " "); oskTyped(oskTarget); }, true));
        }
        last.append(oskKey("⌫", () => { eraseIn(oskTarget); oskTyped(oskTarget); }));
        last.append(oskKey("↵", () => pressEnter(oskTarget)));
        last.append(oskKey("⌨✕", () => dorvinorKeyboard.hide()));
        oskPanel.append(last);
    }

    function showOsk(el) {
        if (!oskPanel) {
            oskPanel = document.createElement("div");
            oskPanel.className = "osk";
            oskPanel.hidden = true;
            // The keys never take the focus from the box being typed into.
            oskPanel.addEventListener("pointerdown", e => e.preventDefault());
            document.body.append(oskPanel);
        }
        oskTarget = el;
        const mode = (el.getAttribute("inputmode") || "").toLowerCase();
        buildOsk(mode === "numeric" || mode === "decimal" || mode === "tel" || el.type === "number" || el.type === "tel");
        oskPanel.hidden = false;
        document.documentElement.classList.add("osk-open");
    }

    document.addEventListener("pointerdown", e => { lastPointer = e.pointerType || "mouse"; }, true);

    document.addEventListener("focusin", e => {
        const el = e.target;
        if (!isTextBox(el) || el.hasAttribute("data-no-osk")) { dorvinorKeyboard.hide(); return; }
        if (!oskAllowed || oskMode === "off") return;
        if (oskMode === "always" || lastPointer === "touch" || lastPointer === "pen") showOsk(el);
    });

    document.addEventListener("focusout", e => {
        // Boxes bound with onchange learn of the keyboard's typing when they lose the focus.
        if (typedInto === e.target) { typedInto = null; e.target.dispatchEvent(new Event("change", { bubbles: true })); }
        setTimeout(() => { if (!isTextBox(document.activeElement)) dorvinorKeyboard.hide(); }, 0);
    });

    window.dorvinorKeyboard = {
        hide() {
            if (oskPanel) oskPanel.hidden = true;
            oskTarget = null;
            document.documentElement.classList.remove("osk-open");
        },
        setEnabled(enabled) {
            oskAllowed = !!enabled;
            if (!oskAllowed) dorvinorKeyboard.hide();
        },
    };

    // ----- Display mode, theme and keyboard mode -----------------------------------------

    // DisplayService sends "desktop" or "tablet", "light" or "dark", and "touch", "always" or "off".
    window.dorvinorDevice = {
        set(mode, theme, keyboard) {
            const root = document.documentElement;
            root.dataset.mode = mode;
            const dark = theme === "dark";
            root.dataset.theme = dark ? "dark" : "light";
            root.classList.toggle("theme-dark", dark);
            root.classList.toggle("theme-light", !dark);
            oskMode = keyboard === "off" || keyboard === "always" ? keyboard : "touch";
            if (oskMode === "off") dorvinorKeyboard.hide();
        },
    };

    // ----- Barcode scanner ---------------------------------------------------------------

    // A scanner types like a keyboard, but far faster than a person, and ends with Enter.
    let scan = null;

    function onScanKey(e) {
        const s = scan;
        if (!s || !s.enabled) return;
        const now = performance.now();
        if (now - s.last > s.maxGap) s.buffer = "";
        s.last = now;
        if (e.key === "Enter") {
            const code = s.buffer;
            s.buffer = "";
            if (code.length < s.minLength) return;
            e.preventDefault();
            e.stopImmediatePropagation();
            // The scanned characters landed in the focused box: take them out again.
            const box = document.activeElement;
            if (isTextBox(box) && box.value.endsWith(code)) {
                box.value = box.value.slice(0, -code.length);
                box.dispatchEvent(new Event("input", { bubbles: true }));
            }
            call(s.ref, "OnScan", code);
        }
        else if (e.key.length === 1) s.buffer += e.key;
    }

    window.dorvinorScanner = {
        start(ref, enabled, minLength, maxGapMs) {
            dorvinorScanner.stop();
            scan = { ref, enabled: !!enabled, minLength: minLength || 4, maxGap: maxGapMs || 50, buffer: "", last: 0 };
            window.addEventListener("keydown", onScanKey, true);
        },
        stop() {
            window.removeEventListener("keydown", onScanKey, true);
            scan = null;
        },
    };

    // ----- Getting-started pointer -------------------------------------------------------

    window.dorvinorTip = {
        // Called just before the screen changes: waits for the element on the new screen,
        // then points at it until the next tap or for ten seconds.
        show(selector, text) {
            const started = Date.now();
            const look = () => {
                let target = null;
                try { target = document.querySelector(selector); } catch { return; }
                if (!target) { if (Date.now() - started < 6000) setTimeout(look, 150); return; }
                target.scrollIntoView({ block: "center", behavior: "smooth" });
                target.classList.add("dx-tip-target");
                const bubble = document.createElement("div");
                bubble.className = "dx-tip";
                bubble.textContent = text;
                document.body.append(bubble);
                const place = () => {
                    const r = target.getBoundingClientRect();
                    bubble.style.left = Math.max(8, r.left) + "px";
                    bubble.style.top = (r.bottom + 10) + "px";
                };
                setTimeout(place, 400);
                place();
                const done = () => {
                    bubble.remove();
                    target.classList.remove("dx-tip-target");
                    document.removeEventListener("pointerdown", done, true);
                };
                document.addEventListener("pointerdown", done, true);
                setTimeout(done, 10000);
            };
            look();
        },
    };

    // ----- Screen stall report -----------------------------------------------------------

    // The window's web view can stop drawing while the page still runs. Frames stop arriving
    // then, so a visible page with no frame for three seconds is reported to the window, which
    // brings the screen back.
    let lastFrame = performance.now(), stalled = false;
    const frame = () => { lastFrame = performance.now(); stalled = false; requestAnimationFrame(frame); };
    requestAnimationFrame(frame);
    setInterval(() => {
        const gap = Math.round(performance.now() - lastFrame);
        if (document.visibilityState !== "visible" || gap < 3000 || stalled) return;
        stalled = true;
        try { window.chrome.webview.postMessage("dorvinor:screen-stalled:" + gap); } catch { }
    }, 1000);
})();
