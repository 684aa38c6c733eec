; demo.asm - CPC music player, assembled by Sid2Cpc's exporter and run at #2000.
; Runs with interrupts off and no firmware. Each VSYNC it decodes one AY frame (decoder.asm)
; and writes AY registers 0-10; after INTRO_FRAMES frames, and then every LOOP_FRAMES frames,
; it restarts at the loop part (LOOP_BANK/LOOP_POINTER, from music_generated.asm).
; Space or fire: AY silent while held (the music runs on). Esc: reset.
; Sets mode 1 and the inks of assets/palette.bin, keeps the loaded screen and draws the title,
; the credit and a scrolling message below its texts with assets/font.bin.
; Disk: music in 128K banks #C4-#C7 at #4000 (port #7Fxx). The cartridge export patches the
; banking to ROM pages #82... at #C000 (port #DFxx), upper ROM on only during em_get.

 include "music_generated.asm"

TITLE_AT equ #c000+15*80        ; character rows 15, 17 and 20
CREDIT_AT equ #c000+17*80
SCROLL_AT equ #c000+20*80+6
SCROLL_W equ 68                 ; bytes (34 characters)
SCROLL_STEP equ 3               ; frames per 4-pixel step

 org #2000
start:
 di
 ld sp,#2000
 ld bc,#f782                    ; PPI: A out, B in, C out
 out (c),c
 ld bc,#7f8d                    ; mode 1, ROMs off
 out (c),c
 ld bc,#7fc0
 out (c),c
 ld hl,silence
 call ay_write
 ld hl,crtc                     ; standard 40x25 screen at #C000
 ld d,0
.crtc:
 ld b,#bc
 out (c),d
 ld a,(hl)
 inc hl
 inc b
 out (c),a
 inc d
 ld a,d
 cp 14
 jr nz,.crtc
 ld hl,palette                  ; pens 0-3, then the border
 ld c,0
.ink:
 ld b,#7f
 out (c),c
 ld a,(hl)
 inc hl
 or #40
 out (c),a
 inc c
 ld a,c
 cp 4
 jr nz,.ink
 ld c,#10
 out (c),c
 ld a,(hl)
 or #40
 out (c),a
 ld a,#ff                       ; title in pen 3
 ld (pen),a
 ld hl,title
 ld de,TITLE_AT
 call centre
 ld a,#0f                       ; credit in pen 2
 ld (pen),a
 ld hl,credit
 ld de,CREDIT_AT
 call centre
 ld hl,#4000
 ld (em_source),hl
 ld a,#c4
 ld (em_bank),a
 call em_reset
 ld hl,INTRO_FRAMES
 ld (frames_left),hl

main:
 call wait_vsync
 ld a,8                         ; Esc resets
 call key_line
 bit 2,a
 jr z,reset
 ld a,9                         ; fire (line 9 bits 4-5) or Space (line 5 bit 7) silences
 call key_line
 or #cf
 ld e,a
 ld a,5
 call key_line
 or #7f
 and e
 inc a                          ; 0 when neither is held
 ld (paused),a
 ld hl,(frames_left)
 ld a,h
 or l
 jr nz,.play
 ld hl,LOOP_POINTER             ; back to the loop part
 ld (em_source),hl
 ld a,LOOP_BANK
 ld (em_bank),a
 call em_reset
 ld hl,LOOP_FRAMES
.play:
 dec hl
 ld (frames_left),hl
 ld a,(em_bank)
 ld b,#7f
 ld c,a
 out (c),c
 call em_get
 ld bc,#7fc0
 out (c),c
 ld hl,registers
 ld a,(paused)
 or a
 jr z,.out
 ld hl,silence
.out:
 call ay_write
 call scroll
 jr main

reset:
 ld hl,silence
 call ay_write
 ld bc,#7fc0
 out (c),c
 ld hl,#49ed                    ; out (c),c / rst 0 run from RAM above the lower ROM
 ld (RING),hl
 ld a,#c7
 ld (RING+2),a
 ld bc,#7f89                    ; lower ROM on
 jp RING

; waits for the start of the next VSYNC
wait_vsync:
 ld b,#f5
.high:
 in a,(c)
 rra
 jr c,.high
.low:
 in a,(c)
 rra
 jr nc,.low
 ret

; writes the 11 bytes at HL to AY registers 0-10
ay_write:
 ld d,0
.reg:
 ld b,#f4
 out (c),d
 ld bc,#f6c0
 out (c),c
 ld c,0
 out (c),c
 ld b,#f4
 ld a,(hl)
 out (c),a
 ld bc,#f680
 out (c),c
 ld c,0
 out (c),c
 inc hl
 inc d
 ld a,d
 cp 11
 jr nz,.reg
 ret

; A = keyboard line; returns its bits in A (0 = pressed); keeps DE, HL
key_line:
 ld bc,#f40e
 out (c),c
 ld bc,#f6c0
 out (c),c
 ld c,0
 out (c),c
 ld bc,#f792
 out (c),c
 or #40
 ld b,#f6
 out (c),a
 ld b,#f4
 in a,(c)
 ld bc,#f782
 out (c),c
 ret

; draws the 0-terminated text at HL centred on the character row at DE
centre:
 push hl
 ld b,40
.len:
 ld a,(hl)
 or a
 jr z,.draw
 inc hl
 dec b
 jr .len
.draw:
 pop hl
 ld a,e
 add a,b
 ld e,a
 ld a,d
 adc a,0
 ld d,a
.char:
 ld a,(hl)
 or a
 ret z
 push hl
 call glyph
 xor a
 ld (side),a
 call half
 inc de
 ld a,1
 ld (side),a
 call half
 inc de
 pop hl
 inc hl
 jr .char

; HL = font glyph of character A
glyph:
 sub 32
 ld l,a
 ld h,0
 add hl,hl
 add hl,hl
 add hl,hl
 ld bc,font
 add hl,bc
 ret

; draws the left (side 0) or right (side 1) 4 pixels of glyph HL at screen byte DE in (pen)
half:
 push hl
 push de
 ld b,8
.row:
 ld a,(side)
 or a
 ld a,(hl)
 jr z,.left
 rlca
 rlca
 rlca
 rlca
.left:
 and #f0
 ld c,a
 rrca
 rrca
 rrca
 rrca
 or c
 ld c,a
 ld a,(pen)
 and c
 ld (de),a
 inc hl
 ld a,d
 add a,8
 ld d,a
 djnz .row
 pop de
 pop hl
 ret

; every SCROLL_STEP frames moves the message line 4 pixels left and draws the next half character
scroll:
 ld hl,scroll_wait
 dec (hl)
 ret nz
 ld (hl),SCROLL_STEP
 ld hl,SCROLL_AT+1
 ld de,SCROLL_AT
 ld a,8
.line:
 push hl
 push de
 ld bc,SCROLL_W-1
 ldir
 pop de
 pop hl
 ld bc,#800
 add hl,bc
 ex de,hl
 add hl,bc
 ex de,hl
 dec a
 jr nz,.line
 ld hl,(message_at)
 ld a,(hl)
 or a
 jr nz,.next
 ld hl,message
 ld (message_at),hl
 ld a,(hl)
.next:
 call glyph
 ld a,#f0                       ; message in pen 1
 ld (pen),a
 ld de,SCROLL_AT+SCROLL_W-1
 call half
 ld a,(side)
 xor 1
 ld (side),a
 ret nz
 ld hl,(message_at)
 inc hl
 ld (message_at),hl
 ret

 include "decoder.asm"

frames_left: dw 0
paused: db 0
pen: db #ff
side: db 0
scroll_wait: db 1
message_at: dw message
silence: db 0,0,0,0,0,0,0,#3f,0,0,0
crtc: db 63,40,46,#8e,38,0,25,30,0,7,0,0,#30,0
palette: incbin "assets/palette.bin"
font: incbin "assets/font.bin"
title: db 'MASTER OF PUPPETS / METAL MIX',0
credit: db 'VOLT RIDER - BRIVOTEC',0
message: db 'SID2CPC PLAYER    ',0
