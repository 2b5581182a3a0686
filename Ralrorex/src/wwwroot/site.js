// Functions the Ralrorex components call through IJSRuntime. Sizes go back as whole numbers,
// because the callers read them as int or int[].

var resizeHelper = null;
var resizeTimer = null;

function onWindowResize() {
    // One call after the resizing stops, not one per resize event.
    clearTimeout(resizeTimer);
    resizeTimer = setTimeout(function () {
        if (resizeHelper) {
            resizeHelper.invokeMethodAsync('OnBrowserResize');
        }
    }, 150);
}

// dotNetRef: DotNetObjectReference of the circuit's BrowserResizeService.
function RegisterHelper(dotNetRef) {
    resizeHelper = dotNetRef;
    window.addEventListener('resize', onWindowResize);
}

function RemoveResizeEvent(dotNetRef) {
    window.removeEventListener('resize', onWindowResize);
    resizeHelper = null;
}

// The device id stays in the browser across reloads; null when none was set yet.
function getDeviceId() {
    return localStorage.getItem('ralrorexDeviceId');
}

function setDeviceId(deviceId) {
    localStorage.setItem('ralrorexDeviceId', deviceId);
}

function getPixelsInRem() {
    return Math.round(parseFloat(getComputedStyle(document.documentElement).fontSize));
}

function getMediaWidth() {
    return window.innerWidth;
}

function getViewPortRatio() {
    return window.innerWidth / window.innerHeight;
}

// 0 while the element is missing or not laid out.
function getElementWidth(elementId) {
    var element = document.getElementById(elementId);
    return element ? Math.round(element.getBoundingClientRect().width) : 0;
}

// [x, y, width, height] in viewport pixels; empty when the element is missing.
function getRectangle(elementId) {
    var element = document.getElementById(elementId);
    if (!element) {
        return [];
    }
    var r = element.getBoundingClientRect();
    return [Math.round(r.left), Math.round(r.top), Math.round(r.width), Math.round(r.height)];
}

function getCanvasSize(elementId) {
    var r = getRectangle(elementId);
    return r.length === 4 ? [r[2], r[3]] : [0, 0];
}

function getCanvasLocation(elementId) {
    var r = getRectangle(elementId);
    return r.length === 4 ? [r[0], r[1]] : [0, 0];
}

// Hides the wrapper of a file input, which is then opened by clickElement.
function hideElementParent(elementId) {
    var element = document.getElementById(elementId);
    if (element && element.parentElement) {
        element.parentElement.style.display = 'none';
    }
}

function clickElement(elementId) {
    var element = document.getElementById(elementId);
    if (element) {
        element.click();
    }
}

// url is relative to the base, e.g. "temp/report.csv".
function downloadFile(fileName, url) {
    var link = document.createElement('a');
    link.href = url;
    link.download = fileName;
    document.body.appendChild(link);
    link.click();
    link.remove();
}

// Signs in by a form post to the Login page, so the password travels in the request body and
// never in a URL (history, server and proxy logs). The page's antiforgery token goes with it.
function postLogin(userName, password, deviceId) {
    var form = document.createElement('form');
    form.method = 'post';
    form.action = 'Login';
    var fields = {
        paramUsername: userName,
        paramPassword: password,
        paramDeviceId: deviceId,
        __RequestVerificationToken: document.querySelector('input[name="__RequestVerificationToken"]').value
    };
    for (var name in fields) {
        var input = document.createElement('input');
        input.type = 'hidden';
        input.name = name;
        input.value = fields[name];
        form.appendChild(input);
    }
    document.body.appendChild(form);
    form.submit();
}
